/*
 * Parses and rewrites line-based settings files. One lock is shared across every path, so within
 * this process no read sees another thread's half-finished write. Read builds a case-insensitive
 * dictionary, Write rewrites matching lines in place and appends new keys, and Remove filters
 * lines out; each rereads the file from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EltaVo.Functions
{
    /// <summary>
    /// Reads and writes the program's <c>key="value"</c> files (one setting per line; keys ignore case,
    /// the first '=' splits, lines starting with # or // are comments).
    /// </summary>
    public static class KeyValueFile
    {
        private static readonly object _lock = new object();

        public static Dictionary<string, string> Read(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            lock (_lock)
            {
                // A missing file reads as no settings rather than an error.
                if (!File.Exists(path)) return values;
                foreach (var line in File.ReadAllLines(path))
                {
                    string trimmed = line.TrimStart();
                    if (trimmed.StartsWith("#") || trimmed.StartsWith("//")) continue;
                    int eq = line.IndexOf('=');
                    // The '=' is found in the untrimmed line and the key is trimmed, so a line
                    // with no '=' or one starting with '=' is skipped. A key repeated later in the
                    // file overwrites the earlier value.
                    if (eq > 0) values[line[..eq].Trim()] = Unquote(line[(eq + 1)..].Trim());
                }
            }
            return values;
        }

        public static string Get(string path, string key, string fallback = "") =>
            Read(path).TryGetValue(key, out var value) ? value : fallback;

        /// <summary>Replaces the key's line in place, or appends it; creates the file and its folder.</summary>
        public static void Set(string path, string key, string value) => Write(path, new Dictionary<string, string> { [key] = value });

        public static void Write(string path, IDictionary<string, string> changes)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var pending = new Dictionary<string, string>(changes, StringComparer.OrdinalIgnoreCase);
                var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                for (int i = 0; i < lines.Count; i++)
                {
                    int eq = lines[i].IndexOf('=');
                    if (eq <= 0) continue;
                    string key = lines[i][..eq].Trim();
                    // Only the first line with a given key is rewritten, because the key leaves
                    // pending once matched. The key keeps its spelling from the file, and the
                    // value is always written in quotes.
                    if (pending.Remove(key, out var value)) lines[i] = $"{key}=\"{value}\"";
                }
                // Keys not found in the file are appended at the end, in no set order.
                lines.AddRange(pending.Select(p => $"{p.Key}=\"{p.Value}\""));
                File.WriteAllLines(path, lines);
            }
        }

        /// <summary>Removes the keys the predicate picks; a missing file is left alone.</summary>
        public static void Remove(string path, Func<string, bool> predicate)
        {
            lock (_lock)
            {
                if (!File.Exists(path)) return;
                // Lines without a key, such as blanks and most comments, are always kept.
                File.WriteAllLines(path, File.ReadAllLines(path).Where(l => { int eq = l.IndexOf('='); return eq <= 0 || !predicate(l[..eq].Trim()); }));
            }
        }

        /// <summary>
        /// Only the outer pair of quotes is removed, so inner quotes survive a round trip: a"b is
        /// written as key="a"b" and reads back as a"b. A lone quote stays as it is.
        /// </summary>
        public static string Unquote(string value) =>
            value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1] : value;
    }
}
