using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace BRAVANIA.Setup.Engine
{
    /// <summary>
    /// What an uninstall left: the folder still holding the user's data (null when it is gone),
    /// notes on Windows steps that didn't go through, and the files or folders that couldn't be removed.
    /// </summary>
    internal sealed record UninstallResult(string? KeptDataDir, IReadOnlyList<string> Notes, IReadOnlyList<string> Failures);

    /// <summary>
    /// Removes an install. A running executable can't delete itself on Windows, so when the
    /// uninstaller runs from the folder it removes, it first hands off to a copy of itself in the
    /// temp folder (<see cref="RelaunchFromTemp"/>), which cleans up after itself on exit
    /// (<see cref="ScheduleSelfDelete"/>).
    /// </summary>
    internal static class Uninstaller
    {
        // The launching uninstaller that Uninstall left for ScheduleSelfDelete, if any.
        private static string? _launcherLeft;

        /// <summary>Whether this running executable lives in <paramref name="dir"/> (or below it).</summary>
        public static bool IsRunningFrom(string dir)
        {
            var self = Environment.ProcessPath;
            return self is not null && Installer.IsInside(Path.GetFullPath(self), Path.GetFullPath(dir));
        }

        /// <summary>
        /// Copies this executable to the temp folder and starts it there to uninstall, passing on
        /// silent mode, the folder to remove and the <see cref="SetupArgs.FromTempSwitch"/> mark.
        /// </summary>
        public static Process RelaunchFromTemp(string target, SetupArgs args)
        {
            var self = Environment.ProcessPath ?? throw new IOException("The setup's own file can't be found.");
            var copy = Path.Combine(Path.GetTempPath(), $"{AppInfo.ProductName}-uninstall-{Guid.NewGuid():N}.exe");
            File.Copy(self, copy, overwrite: true);
            SetupLog.Info($"Handing off to {copy}");

            // The working folder is the temp folder too, so nothing holds the install folder open.
            var psi = new ProcessStartInfo(copy) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
            psi.ArgumentList.Add("/uninstall");
            if (args.Silent) psi.ArgumentList.Add("/silent");
            psi.ArgumentList.Add("/dir=" + target);
            psi.ArgumentList.Add(SetupArgs.FromTempSwitch);
            return Process.Start(psi) ?? throw new Win32Exception("The temporary uninstaller didn't start.");
        }

        /// <summary>
        /// Run by the temporary copy as it exits: a hidden command prompt waits a moment for this
        /// process (and the uninstaller that launched it and waits for its exit code) to end, then
        /// deletes the copy, that launcher if Uninstall left it, and then its folder if that is empty.
        /// Failing that, the copy is left in the temp folder.
        /// </summary>
        public static void ScheduleSelfDelete()
        {
            var self = Environment.ProcessPath;
            if (self is null) return;
            var command = $"/c ping 127.0.0.1 -n 3 > nul & del /f /q \"{self}\"";
            if (_launcherLeft is not null)
                command += $" & del /f /q \"{_launcherLeft}\" & rmdir \"{Path.GetDirectoryName(_launcherLeft)}\"";
            try
            {
                var psi = new ProcessStartInfo("cmd.exe", command)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetTempPath(),
                };
                Process.Start(psi)?.Dispose();
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
            {
                SetupLog.Warn($"Couldn't schedule removal of {self}: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes the shortcut, autostart entry, firewall rule and uninstall entry, then the files
        /// the install recorded and the folders they leave empty. Without <paramref name="purge"/>
        /// whatever else is in the folder (the program's servers, configs, backups, logs) stays and
        /// is named in <see cref="UninstallResult.KeptDataDir"/>; with it the whole folder goes.
        /// <paramref name="launcherWaits"/> is set by the silent temporary copy, whose launcher (the
        /// folder's uninstaller) waits for its exit code: that file can't go while it runs, which is
        /// no failure, and <see cref="ScheduleSelfDelete"/> removes it once it has exited.
        /// </summary>
        public static UninstallResult Uninstall(string dir, bool purge, IProgress<InstallProgress> progress, CancellationToken token,
                                                bool launcherWaits = false)
        {
            dir = Path.GetFullPath(dir);
            SetupLog.Info($"Uninstalling from {dir} (purge: {purge})");
            if (!Directory.Exists(dir)) throw new DirectoryNotFoundException($"{dir} doesn't exist.");

            var notes = new List<string>();
            var failures = new List<string>();
            progress.Report(new InstallProgress(0, "Removing shortcuts", AppInfo.ProductName));
            Installer.Step(notes, "remove the desktop shortcut", SystemIntegration.RemoveDesktopShortcut);
            Installer.Step(notes, "remove start with Windows", SystemIntegration.RemoveAutostart);
            Installer.Step(notes, "remove the firewall rule", SystemIntegration.RemoveFirewallRule);
            Installer.Step(notes, "remove the entry in Installed apps", SystemIntegration.RemoveUninstallEntry);

            var files = Installer.ReadManifest(dir);
            if (files.Count == 0 && !purge)
                notes.Add($"No list of installed files was found in {dir}, so no program files were removed.");
            files.Add(Installer.ManifestName);

            var launcher = launcherWaits ? Path.Combine(dir, Installer.UninstallerName) : null;
            for (int i = 0; i < files.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                progress.Report(new InstallProgress(0.1 + 0.8 * i / files.Count, "Removing program files", files[i]));
                var path = Path.Combine(dir, files[i]);
                if (File.Exists(path)) Remove(path, () => File.Delete(path), path == launcher ? new List<string>() : failures);
            }
            _launcherLeft = launcher is not null && File.Exists(launcher) ? launcher : null;

            // Folders the program files lived in (and their parents), deepest first, removed only once empty.
            foreach (var folder in Installer.EmptiedFolders(dir, files))
                Remove(folder, () => Directory.Delete(folder), failures);

            token.ThrowIfCancellationRequested();
            string? kept = null;
            if (purge)
            {
                progress.Report(new InstallProgress(0.9, "Removing servers, configs and backups", dir));
                DeleteTree(dir, failures);
            }
            else if (Directory.EnumerateFileSystemEntries(dir).Any(e => e != _launcherLeft))
            {
                kept = dir;
            }
            else if (_launcherLeft is null)
            {
                Remove(dir, () => Directory.Delete(dir), failures);
            }

            progress.Report(new InstallProgress(1, "Done", dir));
            SetupLog.Info($"Uninstalled from {dir}: kept {kept ?? "nothing"}, {failures.Count} item(s) left over");
            return new UninstallResult(kept, notes, failures);
        }

        /// <summary>
        /// Deletes a folder bottom-up, one item at a time so that whatever is in use is listed and
        /// the rest still goes. Links (junctions, symlinks) are removed, never followed.
        /// </summary>
        private static void DeleteTree(string folder, List<string> failures)
        {
            foreach (var sub in Directory.GetDirectories(folder))
            {
                if (File.GetAttributes(sub).HasFlag(FileAttributes.ReparsePoint))
                    Remove(sub, () => Directory.Delete(sub), failures);
                else
                    DeleteTree(sub, failures);
            }
            foreach (var file in Directory.GetFiles(folder))
                Remove(file, () => File.Delete(file), failures);
            if (!Directory.EnumerateFileSystemEntries(folder).Any())
                Remove(folder, () => Directory.Delete(folder), failures);
        }

        private static void Remove(string path, Action delete, List<string> failures)
        {
            try
            {
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
                delete();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                SetupLog.Warn($"Couldn't remove {path}: {ex.Message}");
                failures.Add(path);
            }
        }
    }
}
