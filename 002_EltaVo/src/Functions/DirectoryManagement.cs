/*
 * Removes a path that may be a file or a directory tree, tolerating read-only attributes and
 * short-lived locks. DeleteAsync only runs ForceDelete on the thread pool. ForceDelete clears
 * attributes through StripAttributes, then tries Directory.Delete up to three times, 150 ms apart.
 * Any other error becomes a false result.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace EltaVo.Functions
{
    /// <summary>
    /// Local file/folder removal helpers.
    /// </summary>
    public static class DirectoryManagement
    {
        /// <summary>
        /// Deletes a file or directory tree, clearing read-only attributes and retrying transient
        /// lock failures. Never throws; returns false if the path still exists afterwards.
        /// </summary>
        public static async Task<bool> DeleteAsync(string path, bool recursive)
            => await Task.Run(() => ForceDelete(path, recursive));

        public static bool ForceDelete(string path, bool recursive = true)
        {
            // A blank or already absent path counts as successfully deleted.
            if (string.IsNullOrWhiteSpace(path) || (!Directory.Exists(path) && !File.Exists(path)))
            {
                return true;
            }

            try
            {
                if (File.Exists(path))
                {
                    // Read-only files would make File.Delete fail, so the attributes are reset
                    // first.
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    return true;
                }

                if (Directory.Exists(path))
                {
                    if (recursive)
                    {
                        // In recursive mode, attributes are cleared on the whole tree before the
                        // first attempt.
                        StripAttributes(new DirectoryInfo(path));
                    }

                    // Attempts 0 and 1 sleep and retry; a failure on attempt 2 is not filtered and
                    // falls to the outer catch, so there is at most 300 ms of waiting.
                    for (var attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            Directory.Delete(path, recursive);
                            return true;
                        }
                        catch (IOException) when (attempt < 2)
                        {
                            Thread.Sleep(150);
                        }
                        catch (UnauthorizedAccessException) when (attempt < 2)
                        {
                            // Attributes are cleared again, since access errors can come from
                            // read-only entries.
                            StripAttributes(new DirectoryInfo(path));
                            Thread.Sleep(150);
                        }
                    }
                }
            }
            catch
            {
                return false;
            }

            // Reached only if the path stopped being a file or directory between the checks above.
            return !Directory.Exists(path);
        }

        /// <summary>
        /// Best effort: each entry's failure is ignored. If listing the tree throws, the remaining
        /// entries are skipped silently.
        /// </summary>
        private static void StripAttributes(DirectoryInfo directory)
        {
            try
            {
                directory.Attributes = FileAttributes.Normal;
                foreach (var file in directory.GetFiles("*", SearchOption.AllDirectories))
                {
                    try { file.Attributes = FileAttributes.Normal; } catch { }
                }

                foreach (var subDirectory in directory.GetDirectories("*", SearchOption.AllDirectories))
                {
                    try { subDirectory.Attributes = FileAttributes.Normal; } catch { }
                }
            }
            catch
            {
            }
        }
    }
}
