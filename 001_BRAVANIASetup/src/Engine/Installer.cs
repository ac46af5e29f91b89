using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace BRAVANIA.Setup.Engine
{
    /// <summary>What the wizard's options page (or silent mode) asks for.</summary>
    internal sealed record InstallOptions(string Dir, bool DesktopShortcut, bool Autostart, bool Firewall)
    {
        /// <summary>A per-user folder, matching the per-user uninstall entry: no admin rights needed.</summary>
        public static string DefaultDir { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppInfo.ProductName);
    }

    /// <summary>One progress report: how far along (0 to 1), what is happening, and on which file.</summary>
    internal sealed record InstallProgress(double Fraction, string Status, string Detail);

    /// <summary>The folder installed into and the steps that failed without stopping the install.</summary>
    internal sealed record InstallResult(string InstallDir, IReadOnlyList<string> Warnings);

    /// <summary>
    /// Installs, updates and repairs. The program ships as <c>payload.zip</c> beside the setup
    /// executable; its files are unpacked into the install folder and listed in
    /// <see cref="ManifestName"/>, which is all the uninstaller removes. Everything else in the
    /// folder (the servers, configs, backups and logs the program makes) belongs to the user.
    /// </summary>
    internal static class Installer
    {
        public const string ManifestName = "installed-files.txt";
        public const string UninstallerName = "uninstall.exe";

        /// <summary>Where the payload is looked for; tests point it elsewhere.</summary>
        internal static string PayloadPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "payload.zip");

        public static bool HasPayload => File.Exists(PayloadPath);

        /// <summary>
        /// Checks the folder typed on the options page. Returns an error text for a folder that
        /// can't be used, otherwise null with <paramref name="dir"/> the full, cleaned-up path and
        /// <paramref name="note"/> saying what was changed. A drive root, or a folder that already
        /// holds other things, gets a folder of its own inside it, so that removing the program
        /// later can never take the user's other files along.
        /// </summary>
        public static string? ResolveInstallDir(string text, out string dir, out string? note)
        {
            dir = string.Empty;
            note = null;
            var typed = Environment.ExpandEnvironmentVariables(text.Trim().Trim('"').Trim());
            if (typed.Length == 0) return "Choose a folder to install into.";
            if (typed.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(typed))
                return "Enter a full folder path, including the drive (for example " + InstallOptions.DefaultDir + ").";

            string full;
            try
            {
                full = Path.GetFullPath(typed);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return "That folder path isn't valid: " + ex.Message;
            }

            var root = Path.GetPathRoot(full)!;
            if (!Directory.Exists(root)) return $"The drive {root} isn't available.";
            if (full.Length > root.Length) full = Path.TrimEndingDirectorySeparator(full);
            if (File.Exists(full)) return $"{full} is a file, not a folder.";

            if (full.Length == root.Length || IsForeignFolder(full))
            {
                full = Path.Combine(full, AppInfo.ProductName);
                note = $"{AppInfo.ProductName} gets a folder of its own: {full}";
            }
            else if (!string.Equals(full, text.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                note = $"The folder was cleaned up to {full}";
            }

            dir = full;
            return null;
        }

        // A folder that already has contents but no install of ours (and isn't named for us).
        private static bool IsForeignFolder(string dir) =>
            Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any()
            && !File.Exists(Path.Combine(dir, ManifestName))
            && !string.Equals(Path.GetFileName(dir), AppInfo.ProductName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Unpacks the payload into <see cref="InstallOptions.Dir"/> (over an existing install too:
        /// program files are replaced, the program's data is left alone), copies this setup in as
        /// the uninstaller, writes the file list, then does the Windows steps the options ask for.
        /// </summary>
        public static InstallResult Install(InstallOptions options, IProgress<InstallProgress> progress, CancellationToken token)
        {
            var dir = Path.GetFullPath(options.Dir);
            SetupLog.Info($"Installing v{AppInfo.Version} into {dir}");
            if (!HasPayload)
                throw new FileNotFoundException("This setup doesn't carry the program (payload.zip is missing).", PayloadPath);

            progress.Report(new InstallProgress(0, "Preparing", dir));
            Directory.CreateDirectory(dir);
            var previous = ReadManifest(dir);
            var installed = new List<string>();
            long written = 0;

            using (var zip = ZipFile.OpenRead(PayloadPath))
            {
                var entries = zip.Entries.Where(e => e.Name.Length > 0).ToList();
                long total = Math.Max(1, entries.Sum(e => e.Length));
                foreach (var entry in entries)
                {
                    token.ThrowIfCancellationRequested();
                    var target = Path.GetFullPath(Path.Combine(dir, entry.FullName));
                    if (!IsInside(target, dir))
                        throw new InvalidDataException($"The payload entry {entry.FullName} points outside the install folder.");

                    progress.Report(new InstallProgress(0.9 * written / total, "Copying program files", entry.FullName));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                    installed.Add(Path.GetRelativePath(dir, target));
                    written += entry.Length;
                }
            }

            token.ThrowIfCancellationRequested();
            progress.Report(new InstallProgress(0.9, "Adding the uninstaller", UninstallerName));
            var uninstaller = Path.Combine(dir, UninstallerName);
            var self = Environment.ProcessPath;
            if (self is not null && !string.Equals(Path.GetFullPath(self), uninstaller, StringComparison.OrdinalIgnoreCase))
                File.Copy(self, uninstaller, overwrite: true);
            installed.Add(UninstallerName);

            // Program files the previous version had and this one doesn't are removed, with the
            // folders they leave empty; anything the old list doesn't name is the program's data and stays.
            var stale = previous.Except(installed, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var file in stale)
                TryDelete(Path.Combine(dir, file));
            foreach (var folder in EmptiedFolders(dir, stale))
                TryDelete(folder);
            File.WriteAllLines(Path.Combine(dir, ManifestName), installed);

            var exe = Path.Combine(dir, AppInfo.ExeName);
            var warnings = new List<string>();
            progress.Report(new InstallProgress(0.95, "Registering with Windows", AppInfo.ProductName));
            if (options.DesktopShortcut) Step(warnings, "create the desktop shortcut", () => SystemIntegration.CreateDesktopShortcut(exe));
            if (options.Autostart) Step(warnings, "set up start with Windows", () => SystemIntegration.SetAutostart(exe));
            if (options.Firewall) Step(warnings, "add the firewall rule", () => SystemIntegration.AddFirewallRule(exe));
            Step(warnings, "add the entry in Installed apps",
                () => SystemIntegration.WriteUninstallEntry(dir, uninstaller, written / 1024));

            progress.Report(new InstallProgress(1, "Done", dir));
            SetupLog.Info($"Installed {installed.Count} files into {dir} with {warnings.Count} warning(s)");
            return new InstallResult(dir, warnings);
        }

        /// <summary>Runs one Windows step; a failure becomes a warning (and a log line) instead of an error.</summary>
        internal static void Step(List<string> warnings, string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                SetupLog.Warn($"Couldn't {what}: {ex.Message}");
                warnings.Add($"Couldn't {what}: {ex.Message}");
            }
        }

        internal static List<string> ReadManifest(string dir)
        {
            var path = Path.Combine(dir, ManifestName);
            if (!File.Exists(path)) return new List<string>();
            return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0)
                .Where(l => IsInside(Path.GetFullPath(Path.Combine(dir, l)), dir)).ToList();
        }

        /// <summary>
        /// The folders <paramref name="files"/> lived in and their parents inside <paramref name="dir"/>,
        /// deepest first, each given only when empty once the ones below it have gone.
        /// </summary>
        internal static IEnumerable<string> EmptiedFolders(string dir, IEnumerable<string> files)
        {
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
                for (var d = Path.GetDirectoryName(Path.Combine(dir, file)); d is not null && IsInside(d, dir); d = Path.GetDirectoryName(d))
                    folders.Add(d);
            foreach (var folder in folders.OrderByDescending(f => f.Length))
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                    yield return folder;
        }

        internal static bool IsInside(string path, string dir) =>
            path.StartsWith(Path.TrimEndingDirectorySeparator(dir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
                else if (Directory.Exists(path)) Directory.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                SetupLog.Warn($"Couldn't remove the old {path}: {ex.Message}");
            }
        }
    }
}
