/*
 * Starts setup by parsing and logging the command line, then takes one of three paths. An
 * uninstall run from inside the target folder relaunches a temp copy and exits. Silent mode runs
 * without a window and exits with that run's code. Otherwise the main window opens. UI exceptions
 * are logged, shown, and end the app with code 1.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using BRAVANIA.Setup.Engine;

namespace BRAVANIA.Setup
{
    public partial class App : Application
    {
        /// <summary>
        /// Kept for OnExit, which must know whether this process is the temp copy.
        /// </summary>
        private SetupArgs _args;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += OnUnhandledException;

            var args = SetupArgs.Parse(e.Args);
            _args = args;

            SetupLog.Info("Started v" + AppInfo.Version + " args=[" + string.Join(" ", e.Args) + "]");

            var existing = SystemIntegration.FindExisting();
            // With no payload, setup can only uninstall, so no flag is needed.
            bool uninstall = args.Uninstall || !Installer.HasPayload;
            // An explicit directory wins over an existing install's; null when neither exists.
            string target = args.InstallDir ?? existing?.Dir;

            // FromTemp stops the temp copy from handing off again in a loop.
            if (uninstall && !args.FromTemp && target != null && Uninstaller.IsRunningFrom(target))
            {
                Shutdown(HandOffToTempCopy(target, args));
                return;
            }

            if (args.Silent)
            {
                Shutdown(SilentRunner.Run(args, existing));
                return;
            }

            new MainWindow(args, existing).Show();
        }

        private static int HandOffToTempCopy(string target, SetupArgs args)
        {
            try
            {
                using var process = Uninstaller.RelaunchFromTemp(target, args);
                // Interactive hand-off returns 0 at once; silent waits so its caller gets the temp
                // copy's exit code.
                if (!args.Silent) return 0;
                process.WaitForExit();
                return process.ExitCode;
            }
            catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception
                                       or UnauthorizedAccessException)
            {
                SetupLog.Error("Couldn't start the temp uninstaller", ex);
                MessageBox.Show("The uninstaller couldn't start: " + ex.Message,
                    "56K-GSM Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }

        private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            SetupLog.Error("Unhandled UI exception", e.Exception);
            MessageBox.Show(
                "Setup hit an unexpected problem:" + Environment.NewLine + e.Exception.Message +
                Environment.NewLine + Environment.NewLine + "Details: " + SetupLog.FilePath,
                "56K-GSM Setup", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled prevents the default crash, so Shutdown(1) ends the app.
            e.Handled = true;
            Shutdown(1);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // False when _args is still null, so the delete runs only in the temp copy.
            if (_args is { FromTemp: true })
                Uninstaller.ScheduleSelfDelete();
            base.OnExit(e);
        }
    }
}
