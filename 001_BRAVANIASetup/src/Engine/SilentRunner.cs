using System;
using System.Threading;

namespace BRAVANIA.Setup.Engine
{
    /// <summary>
    /// The windowless run: the same install the wizard does with the options page's defaults
    /// (desktop shortcut and firewall rule, no autostart), or an uninstall that keeps the data.
    /// Everything goes to <see cref="SetupLog"/>; the exit code is 0 on success and 1 on failure.
    /// </summary>
    internal static class SilentRunner
    {
        public static int Run(SetupArgs args, ExistingInstall? existing)
        {
            var progress = new Progress<InstallProgress>();
            try
            {
                if (args.Uninstall || !Installer.HasPayload)
                {
                    var dir = args.InstallDir ?? existing?.Dir;
                    if (dir is null)
                    {
                        SetupLog.Warn("Silent uninstall: nothing is installed");
                        return 1;
                    }
                    var removed = Uninstaller.Uninstall(dir, purge: false, progress, CancellationToken.None, launcherWaits: args.FromTemp);
                    return removed.Failures.Count == 0 ? 0 : 1;
                }

                var error = Installer.ResolveInstallDir(args.InstallDir ?? existing?.Dir ?? InstallOptions.DefaultDir,
                                                        out var target, out var note);
                if (error is not null)
                {
                    SetupLog.Warn("Silent install: " + error);
                    return 1;
                }
                if (note is not null) SetupLog.Info(note);

                var options = new InstallOptions(target, DesktopShortcut: true, Autostart: false, Firewall: true);
                Installer.Install(options, progress, CancellationToken.None);
                return 0;
            }
            catch (Exception ex)
            {
                SetupLog.Error(args.Uninstall ? "Silent uninstall failed" : "Silent install failed", ex);
                return 1;
            }
        }
    }
}
