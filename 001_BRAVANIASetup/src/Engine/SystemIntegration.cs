/*
 * Records and undoes the install's footprint in Windows for the current user. It manages an Apps
 * entry under HKCU, which FindExisting reads back to locate an earlier install, plus a Run value
 * for autostart, a desktop shortcut made through the WScript.Shell COM object and an inbound
 * firewall rule driven by netsh. Each add step has a remove counterpart keyed by the same
 * product-derived name, so uninstall finds exactly what install made. Registry and netsh steps
 * check for Windows first, and failures surface as exceptions.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BRAVANIA.Setup.Engine
{
    /// <summary>An install found through the uninstall entry the installer wrote.</summary>
    internal sealed record ExistingInstall(string Dir, string Version);

    /// <summary>
    /// The Windows side of an install: the per-user uninstall entry, the desktop shortcut, the
    /// "start with Windows" entry and the firewall rule. Every step throws when it can't be done
    /// (on anything that isn't Windows it always can't); the callers turn that into a warning.
    /// </summary>
    internal static class SystemIntegration
    {
        /// <summary>
        /// Per-user key named after the product. It is shared by FindExisting, WriteUninstallEntry
        /// and RemoveUninstallEntry, so a changed product name no longer finds entries written
        /// under the old one.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppInfo.ProductName;
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The rule name is the only handle: show, add and delete all match rules by it.
        /// </summary>
        private const string FirewallRule = AppInfo.ProductName;

        /// <summary>Reads the uninstall entry; null when there is none or no registry to read.</summary>
        public static ExistingInstall? FindExisting()
        {
            if (!OperatingSystem.IsWindows()) return null;
            try
            {
                // OpenSubKey returns null for a missing key, so no entry yields a null install
                // rather than an exception.
                using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
                var dir = key?.GetValue("InstallLocation") as string;
                if (string.IsNullOrWhiteSpace(dir)) return null;
                // A null key already gave a null dir above, so key is set here; a missing
                // DisplayVersion reads as "0.0.0".
                return new ExistingInstall(dir, key!.GetValue("DisplayVersion") as string ?? "0.0.0");
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
            {
                SetupLog.Error("Couldn't read the uninstall entry", ex);
                return null;
            }
        }

        public static void WriteUninstallEntry(string dir, string uninstaller, long sizeKb)
        {
            RequireWindows();
            // CreateSubKey also opens an existing key, so reinstalling or updating overwrites the
            // values in place.
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", AppInfo.ProductName);
            key.SetValue("DisplayVersion", AppInfo.Version);
            key.SetValue("Publisher", AppInfo.Publisher);
            key.SetValue("InstallLocation", dir);
            key.SetValue("DisplayIcon", Path.Combine(dir, AppInfo.ExeName));
            // The quotes keep an install folder with spaces intact; /uninstall is the switch
            // SetupArgs parses.
            key.SetValue("UninstallString", $"\"{uninstaller}\" /uninstall");
            key.SetValue("QuietUninstallString", $"\"{uninstaller}\" /uninstall /silent");
            // EstimatedSize is a DWORD in KB, clamped before the cast, e.g. 5,000,000,000 becomes
            // 2,147,483,647 instead of wrapping negative.
            key.SetValue("EstimatedSize", (int)Math.Min(sizeKb, int.MaxValue), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        public static void RemoveUninstallEntry()
        {
            RequireWindows();
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        }

        public static void SetAutostart(string exe)
        {
            RequireWindows();
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The value name is the product name, which RemoveAutostart deletes; the quotes keep
            // paths with spaces whole.
            key.SetValue(AppInfo.ProductName, $"\"{exe}\"");
        }

        public static void RemoveAutostart()
        {
            RequireWindows();
            // A missing key or value is no error, so removing twice is harmless.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            key?.DeleteValue(AppInfo.ProductName, throwOnMissingValue: false);
        }

        private static string DesktopShortcut =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppInfo.ProductName + ".lnk");

        /// <summary>Makes the .lnk through the shell's own WScript.Shell object.</summary>
        public static void CreateDesktopShortcut(string exe)
        {
            var type = Type.GetTypeFromProgID("WScript.Shell")
                       ?? throw new PlatformNotSupportedException("WScript.Shell isn't available.");
            dynamic shell = Activator.CreateInstance(type)!;
            try
            {
                dynamic link = shell.CreateShortcut(DesktopShortcut);
                link.TargetPath = exe;
                link.WorkingDirectory = Path.GetDirectoryName(exe);
                // ",0" selects the first icon resource in the executable.
                link.IconLocation = exe + ",0";
                link.Description = AppInfo.ProductName;
                link.Save();
            }
            finally
            {
                // The COM object is released even when Save throws.
                Marshal.FinalReleaseComObject(shell);
            }
        }

        public static void RemoveDesktopShortcut()
        {
            if (File.Exists(DesktopShortcut)) File.Delete(DesktopShortcut);
        }

        /// <summary>
        /// Allows the program in through the firewall. Changing firewall rules needs elevation, so
        /// netsh runs through "runas" (a UAC prompt unless setup is already elevated).
        /// </summary>
        public static void AddFirewallRule(string exe)
        {
            // Checking first keeps a reinstall from adding a duplicate rule and skips the
            // elevation prompt when nothing needs changing.
            if (FirewallRuleExists()) return;
            var code = RunNetsh($"advfirewall firewall add rule name=\"{FirewallRule}\" dir=in action=allow " +
                                $"program=\"{exe}\" enable=yes profile=any", elevated: true);
            if (code != 0) throw new InvalidOperationException($"netsh couldn't add the firewall rule (exit code {code}).");
        }

        public static void RemoveFirewallRule()
        {
            // Skipping a missing rule avoids an elevation prompt on uninstalls where the firewall
            // option was never chosen.
            if (!FirewallRuleExists()) return;
            var code = RunNetsh($"advfirewall firewall delete rule name=\"{FirewallRule}\"", elevated: true);
            if (code != 0) throw new InvalidOperationException($"netsh couldn't delete the firewall rule (exit code {code}).");
        }

        // Reading rules needs no elevation; netsh answers 1 when no rule has the name.
        private static bool FirewallRuleExists() =>
            RunNetsh($"advfirewall firewall show rule name=\"{FirewallRule}\"", elevated: false) == 0;

        private static int RunNetsh(string arguments, bool elevated)
        {
            RequireWindows();
            // The "runas" verb needs UseShellExecute, which can't redirect output, so output is
            // captured only on the unelevated path.
            var psi = new ProcessStartInfo("netsh.exe", arguments)
            {
                UseShellExecute = elevated,
                Verb = elevated ? "runas" : string.Empty,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = !elevated,
            };
            using var process = Process.Start(psi) ?? throw new Win32Exception("netsh didn't start.");
            // Output is read to the end before waiting, so a full pipe can't leave netsh blocked
            // while this waits for it to exit.
            if (!elevated) process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        private static void RequireWindows()
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("This step needs Windows.");
        }
    }
}
