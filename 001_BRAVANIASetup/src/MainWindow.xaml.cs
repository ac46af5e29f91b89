/*
 * Drives a single-window setup wizard that either installs or removes the program, with the mode
 * fixed once in the constructor from the arguments and whether the installer has a payload. Every
 * page change goes through ShowPage, which also moves the stepper, so the step number passed there
 * decides which dot is lit. Install and uninstall follow the same path: BeginWork sets _working
 * and disables Close, the engine call runs on Task.Run and reports through a Progress callback
 * into OnProgress, and a done page or ShowError then clears _working. _retry holds a closure over
 * the last started run so the error page's Retry button can repeat it with the same arguments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Interop;
using BRAVANIA.Setup.Engine;
using Path = System.IO.Path;

namespace BRAVANIA.Setup
{
    /// <summary>
    /// The whole wizard UI, installing and uninstalling, in one window. Pages are plain grids shown
    /// and hidden in place with a light slide-and-fade, the stepper at the top tracks where we are.
    /// All the real work runs on a background task and reports back through <see cref="IProgress{T}"/>.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fixed for the window's lifetime; decides which page set and stepper labels OnLoaded sets
        /// up.
        /// </summary>
        private enum Mode { Install, Uninstall }
        /// <summary>
        /// Called only from OnSourceInitialized, where its return code is ignored, so a failed call
        /// just leaves the default frame.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Opened in the default browser by OnOpenWebClick through shell execute.
        /// </summary>
        private const string CloudDashboardUrl = "https://app.gsm.example/dashboard/";

        private readonly SetupArgs _args;
        /// <summary>
        /// Null when no earlier install was detected; this switches the welcome page between
        /// fresh-install and update/repair wording and hides customization.
        /// </summary>
        private readonly ExistingInstall? _existing;
        private readonly Mode _mode;
        /// <summary>
        /// Folder targeted by uninstall: an explicit InstallDir argument wins over the detected
        /// install's folder, and null means there is nothing to remove.
        /// </summary>
        private readonly string? _uninstallDir;

        /// <summary>
        /// The six page grids; ShowPage collapses every entry except the one shown, so a page left
        /// out of this list would stay visible next to the others.
        /// </summary>
        private readonly List<FrameworkElement> _pages;
        /// <summary>
        /// _dots, _labels and _rows are parallel arrays indexed by step minus one; UpdateStepper
        /// walks them together, so all three must keep the same length and order.
        /// </summary>
        private readonly Ellipse[] _dots;
        private readonly TextBlock[] _labels;
        private readonly FrameworkElement[] _rows;

        /// <summary>
        /// Created fresh for each run and its token handed to the engine call.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Reruns the last started install or uninstall with the same arguments; null hides the
        /// Retry button on the error page.
        /// </summary>
        private Action? _retry;
        /// <summary>
        /// True from BeginWork until a done page or ShowError; while set, OnClosing cancels any
        /// close and BtnClose is disabled.
        /// </summary>
        private bool _working;
        /// <summary>
        /// Makes sure the app starts once even when both Finish and the web button are clicked with
        /// the launch box checked.
        /// </summary>
        private bool _launched;
        /// <summary>
        /// Last step drawn in the stepper; ShowError reuses it so the error page keeps the stepper
        /// where the failure happened.
        /// </summary>
        private int _step = 1;
        /// <summary>
        /// Filled from the install result; empty until an install succeeds, which makes LaunchApp
        /// do nothing after an uninstall.
        /// </summary>
        private string _installedDir = string.Empty;

        /// <summary>Builds the wizard.</summary>
        internal MainWindow(SetupArgs args, ExistingInstall? existing)
        {
            // Must run first: the named page, dot and label fields used below are null until the
            // XAML is loaded.
            InitializeComponent();

            _args = args;
            _existing = existing;
            // Uninstall mode wins whenever it is requested or the executable carries no install
            // payload, so running a payload-less setup always lands on the removal flow.
            _mode = args.Uninstall || !Installer.HasPayload ? Mode.Uninstall : Mode.Install;
            _uninstallDir = args.InstallDir ?? existing?.Dir;

            _pages = new() { PageWelcome, PageOptions, PageProgress, PageDone, PageUninstall, PageError };
            _dots = new[] { Dot1, Dot2, Dot3, Dot4 };
            _labels = new[] { Label1, Label2, Label3, Label4 };
            _rows = new[] { StepRow1, StepRow2, StepRow3, StepRow4 };

            // Page content is filled in from OnLoaded rather than here.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Asks DWM for rounded window corners and a dark frame. Windows 11 only — on anything older
        /// the attributes just aren't recognized and the frame stays as-is, which is harmless.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The handle is valid here because the HWND exists by the time SourceInitialized is
            // raised.
            var hwnd = new WindowInteropHelper(this).Handle;

            // DWMWA_WINDOW_CORNER_PREFERENCE: round.
            int corners = 2;
            // Dark mode for the caption buttons and scrollbars in this frame regardless of the
            // system-wide setting.
            int dark = 1;

            // Each attribute is set with its own call and neither result is checked, so one being
            // unsupported does not stop the other.
            DwmSetWindowAttribute(hwnd, 33, ref corners, sizeof(int));
            DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Never let the window vanish mid-extract; close is blocked while work is in progress.
            if (_working) e.Cancel = true;
            base.OnClosing(e);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Version text comes from AppInfo, the same value the welcome and done pages compare
            // and show.
            TxtVersion.Text = $"v{AppInfo.Version}   -   zenveTix";
            // Re-evaluates free space on every keystroke; UpdateDiskSpace tolerates half-typed
            // paths.
            TxtDir.TextChanged += (_, _) => UpdateDiskSpace(TxtDir.Text);
            UpdateDiskSpace(TxtDir.Text);

            if (_mode == Mode.Install)
            {
                // The install flow uses all four stepper slots: welcome 1, options 2, progress 3,
                // done 4.
                SetStepLabels("Welcome", "Customize", "Installing", "Finish");
                PrepareWelcome();
                ShowPage(PageWelcome, 1);
            }
            else
            {
                // A null fourth label becomes empty text, which UpdateStepper turns into a
                // collapsed row, leaving three steps: confirm 1, progress 2, done 3.
                SetStepLabels("Confirm", "Removing", "Done", null);
                // PrepareUninstall shows either the confirm page or the error page itself, so no
                // ShowPage call follows.
                PrepareUninstall();
            }
        }

        /// <summary>
        /// Shows how much room is free on the drive the chosen folder lives on. Swallows every error:
        /// <see cref="Path.GetFullPath"/> throws on anything that isn't a real path and
        /// <see cref="System.IO.DriveInfo"/> throws for drives it can't read, and this is a cosmetic
        /// readout that is left blank when it can't answer.
        /// </summary>
        private void UpdateDiskSpace(string path)
        {
            if (TxtDiskSpace is null) return; // fired during InitializeComponent, before the control exists
            try
            {
                // GetFullPath resolves relative input against the current directory before the
                // root is taken, so C:\Games\Server gives the root C:\.
                var root = Path.GetPathRoot(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(root))
                {
                    var drive = new DriveInfo(root);
                    if (drive.IsReady)
                    {
                        // Bytes to gigabytes with 1,073,741,824 being 1024 cubed: 53,687,091,200
                        // free bytes shows as 50.0 GB.
                        var gb = drive.AvailableFreeSpace / 1_073_741_824.0;
                        // Trimming the root's trailing backslash makes the caption read C: rather
                        // than C:\.
                        TxtDiskSpace.Text = $"{gb:0.0} GB available on {root.TrimEnd('\\')}";
                        return;
                    }
                }
            }
            catch
            {
                // Leave the caption blank — nothing useful to say about a path we couldn't even parse.
            }

            // Reached for an empty root, a drive that isn't ready, or any exception.
            TxtDiskSpace.Text = string.Empty;
        }

        private void PrepareWelcome()
        {
            // Folder precedence: explicit InstallDir argument, then the detected install's folder,
            // then the default.
            var dir = _args.InstallDir ?? _existing?.Dir ?? InstallOptions.DefaultDir;
            TxtDir.Text = dir;
            UpdateDiskSpace(dir);

            if (_existing is null)
            {
                WelcomeTitle.Text = "Welcome to 56K-GSM";
                WelcomeTagline.Text = "Gamers don't sleep, neither do the servers.";
                WelcomeBody.Text = "The open command center for every dedicated game server you host. " +
                                   "Built for complete control, zero subscription walls, and 24/7 uptime.";
                WelcomePath.Text = dir;
                BtnChangeDir.Visibility = Visibility.Visible;
                return;
            }

            // Equal versions mean repair; any difference, newer or older, is worded as an update.
            var samePayload = _existing.Version == AppInfo.Version;
            WelcomeTitle.Text = samePayload ? "Repair 56K-GSM" : "Update 56K-GSM";
            WelcomeTagline.Text = $"Installed: v{_existing.Version}";
            WelcomeBody.Text = samePayload
                ? "56K-GSM is already up to date. Repairing refreshes program files while preserving your servers, configs, and backups."
                : $"Version {AppInfo.Version} is ready to install over your current copy. " +
                  "Your game servers, configs, and backups are never touched.";
            WelcomePath.Text = dir;

            BtnChangeDir.Visibility = Visibility.Collapsed; // actions update the existing install path
            BtnInstall.Content = samePayload ? "Repair" : $"Update to v{AppInfo.Version}";
            // Uninstall is offered from the welcome page only when an install was detected, which
            // OnWelcomeUninstallClick relies on.
            BtnWelcomeUninstall.Visibility = Visibility.Visible;
            BtnCustomize.Visibility = Visibility.Collapsed; // nothing to customize — update or repair
        }

        private void PrepareUninstall()
        {
            var dir = _uninstallDir;
            // Requires the folder to still exist on disk, not just that a path was recorded.
            if (dir is null || !Directory.Exists(dir))
            {
                // Clearing _retry hides the Retry button, since a rerun would hit the same missing
                // folder.
                _retry = null;
                ShowError("56K-GSM doesn't look like it's installed on this account, so there is nothing to remove.");
                return;
            }

            UninstallBody.Text = $"This removes the program from {dir} along with its shortcuts and startup entry. " +
                                 "Running game servers keep running until you stop them.";
            ShowPage(PageUninstall, 1);
        }

        private void SetStepLabels(string l1, string l2, string l3, string? l4)
        {
            // Padding into a four-slot array lets the loop cover every label; a null slot becomes
            // empty text, which UpdateStepper reads as hidden.
            string?[] all = { l1, l2, l3, l4 };
            for (int i = 0; i < _labels.Length; i++)
                _labels[i].Text = all[i] ?? string.Empty;
        }

        /// <summary>Shows one page, hides the others, and slides the shown one in.</summary>
        private void ShowPage(FrameworkElement page, int step)
        {
            // Compared by reference, so the page passed in must be one of the instances held in
            // _pages.
            foreach (var p in _pages)
                p.Visibility = ReferenceEquals(p, page) ? Visibility.Visible : Visibility.Collapsed;

            // The page starts 14 pixels low and transparent, then both animations run together for
            // 280 ms to offset 0 and opacity 1.
            var shift = new TranslateTransform(0, 14);
            page.RenderTransform = shift;
            page.Opacity = 0;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var dur = TimeSpan.FromMilliseconds(280);
            page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, dur) { EasingFunction = ease });
            shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(14, 0, dur) { EasingFunction = ease });

            // Runs on every page change, so the stepper always matches the visible page.
            UpdateStepper(step);
        }

        private void UpdateStepper(int active)
        {
            // Stored so ShowError can redraw the same step.
            _step = active;
            // Brushes are looked up on each call; FindResource throws if a key is missing from the
            // resources.
            var amber = (Brush)FindResource("AmberBrush");
            var parchment = (Brush)FindResource("ParchmentBrush");
            var muted = (Brush)FindResource("MutedBrush");
            var dim = (Brush)FindResource("DimBrush");

            for (int i = 0; i < _dots.Length; i++)
            {
                int step = i + 1;
                // Row visibility follows the label text, so the uninstall flow's empty fourth
                // label hides that row.
                _rows[i].Visibility = _labels[i].Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

                // Three states: the current step glows amber, earlier steps are amber at half
                // opacity, later steps are dim. With active 3, steps 1 and 2 read as done, 3 as
                // current and 4 as pending.
                if (step == active)
                {
                    _dots[i].Fill = amber;
                    _dots[i].Opacity = 1;
                    _dots[i].Effect = new DropShadowEffect
                    {
                        Color = Color.FromRgb(232, 160, 32),
                        BlurRadius = 12, ShadowDepth = 0, Opacity = 0.9,
                    };
                    _labels[i].Foreground = parchment;
                    _labels[i].FontWeight = FontWeights.SemiBold;
                }
                else if (step < active)
                {
                    _dots[i].Fill = amber;
                    _dots[i].Opacity = 0.5;
                    _dots[i].Effect = null;
                    _labels[i].Foreground = muted;
                    _labels[i].FontWeight = FontWeights.Normal;
                }
                else
                {
                    _dots[i].Fill = dim;
                    _dots[i].Opacity = 1;
                    _dots[i].Effect = null;
                    _labels[i].Foreground = dim;
                    _labels[i].FontWeight = FontWeights.Normal;
                }
            }
        }

        // ---- options page -------------------------------------------------------------

        private void OnCustomizeClick(object sender, RoutedEventArgs e) => ShowPage(PageOptions, 2);

        private void OnOptionsBackClick(object sender, RoutedEventArgs e)
        {
            // Carries an edited folder back to the welcome summary; blank input leaves the
            // previous path shown.
            if (!string.IsNullOrWhiteSpace(TxtDir.Text)) WelcomePath.Text = TxtDir.Text;
            ShowPage(PageWelcome, 1);
        }

        private void OnInstallClick(object sender, RoutedEventArgs e)
        {
            // TryBuildOptions either returns options to install with or sends the user to the
            // options page with a message.
            if (TryBuildOptions(out var options) && options is not null) StartInstall(options);
        }

        private void OnOptionsInstallClick(object sender, RoutedEventArgs e)
        {
            if (TryBuildOptions(out var options) && options is not null) StartInstall(options);
        }

        private void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Choose where to install 56K-GSM",
                ShowNewFolderButton = true,
            };
            // Seeds the dialog only with a folder that already exists; a typed path not yet
            // created opens the dialog at its default.
            if (Directory.Exists(TxtDir.Text)) dialog.SelectedPath = TxtDir.Text;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                TxtDir.Text = dialog.SelectedPath;
                // Clears any validation message left from an earlier attempt.
                ShowDirMessage(null, false);
            }
        }

        private bool TryBuildOptions(out InstallOptions? options)
        {
            options = null;
            // The engine validates and normalizes the typed text; a non-null error blocks the
            // install, while a note comes with an adjusted path.
            var error = Installer.ResolveInstallDir(TxtDir.Text, out var dir, out var note);
            if (error is not null)
            {
                ShowDirMessage(error, true);
                ShowPage(PageOptions, 2);
                return false;
            }

            // When the normalized folder differs from the typed one (ignoring case, surrounding
            // whitespace and trailing backslashes), the install stops once so the user sees the
            // change; the next click passes because the box now holds the normalized path. A note
            // whose path matches the typed one lets the install go ahead.
            if (note is not null && !string.Equals(
                    TxtDir.Text.Trim().TrimEnd('\\'),
                    dir.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
            {
                TxtDir.Text = dir; // reflect the cleaned-up path
                WelcomePath.Text = dir;
                ShowDirMessage(note, false);
                ShowPage(PageOptions, 2);
                return false;
            }

            ShowDirMessage(null, false);

            // IsChecked is nullable; only an explicit true turns each option on.
            options = new InstallOptions(
                dir,
                ChkDesktop.IsChecked == true,
                ChkAutostart.IsChecked == true,
                ChkFirewall.IsChecked == true);
            return true;
        }

        private void ShowDirMessage(string? message, bool isError)
        {
            TxtDirMsg.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
            TxtDirMsg.Text = message ?? string.Empty;
            // One text block serves both errors and informational notes; the brush tells them
            // apart.
            TxtDirMsg.Foreground = (Brush)FindResource(isError ? "ErrorBrush" : "AmberBrush");
        }

        // ---- install ------------------------------------------------------------------

        private async void StartInstall(InstallOptions options)
        {
            // Disabled so a second click can't start another install while this one runs.
            BtnInstall.IsEnabled = false;
            BtnOptionsInstall.IsEnabled = false;
            // Captures the same options so Retry installs with identical choices.
            _retry = () => StartInstall(options);

            BeginWork("Installing 56K-GSM", "Sit tight, this only takes a moment.", step: 3);
            _cts = new CancellationTokenSource();
            // Created on the UI thread, so Progress posts OnProgress back to it and the callback
            // can touch controls directly.
            var progress = new Progress<InstallProgress>(OnProgress);

            try
            {
                // The engine runs on a pool thread; the await resumes on the UI thread, so
                // ShowInstallDone and both catch blocks can update controls.
                var result = await Task.Run(() => Installer.Install(options, progress, _cts.Token));
                ShowInstallDone(result);
            }
            catch (OperationCanceledException)
            {
                // Both failure paths turn the install buttons back on before ShowError clears
                // _working.
                BtnInstall.IsEnabled = true;
                BtnOptionsInstall.IsEnabled = true;
                SetupLog.Warn("Install cancelled");
                ShowError("Setup was cancelled before it finished.");
            }
            catch (Exception ex)
            {
                BtnInstall.IsEnabled = true;
                BtnOptionsInstall.IsEnabled = true;
                SetupLog.Error("Install failed", ex);
                ShowError(ex.Message);
            }
        }

        private void ShowInstallDone(InstallResult result)
        {
            // Clearing _working lets the window close again; ShowError does the same on failure.
            _working = false;
            BtnClose.IsEnabled = true;
            // Kept for LaunchApp.
            _installedDir = result.InstallDir;

            // Wording depends on whether an install existed before this run.
            DoneTitle.Text = _existing is null ? "Setup Complete!" : "Update Complete!";
            DoneTagline.Text = $"56K-GSM v{AppInfo.Version} is ready to rock.";
            DoneInstallPath.Text = result.InstallDir;
            DoneSummaryCard.Visibility = Visibility.Visible;
            DoneBody.Visibility = Visibility.Collapsed;
            // Engine warnings appear as notes; an empty list hides the notes block.
            SetNotes(result.Warnings);

            ChkLaunch.Visibility = Visibility.Visible;
            BtnOpenWeb.Visibility = Visibility.Visible;
            BtnFinish.Content = "Finish";
            // Step 4 of the install stepper.
            ShowPage(PageDone, 4);
            PlayDoneAnimation();
        }

        // ---- uninstall ----------------------------------------------------------------

        private void OnWelcomeUninstallClick(object sender, RoutedEventArgs e)
        {
            // Matches the button being visible only when an install was detected.
            if (_existing is null) return;
            // The window started in install mode, so the stepper is relabelled for the three-step
            // removal flow.
            SetStepLabels("Confirm", "Removing", "Done", null);
            UninstallBody.Text = $"This removes the program from {_existing.Dir} along with its shortcuts and startup entry. " +
                                 "Running game servers keep running until you stop them.";
            ShowPage(PageUninstall, 1);
        }

        private void OnUninstallClick(object sender, RoutedEventArgs e)
        {
            // Prefers the folder chosen at construction; when both sources are null, nothing is
            // removed and the click does nothing.
            var dir = _uninstallDir ?? _existing?.Dir;
            if (dir is null) return;
            // The purge choice is read once here and captured by the retry closure.
            StartUninstall(dir, ChkPurge.IsChecked == true);
        }

        private async void StartUninstall(string dir, bool purge)
        {
            _retry = () => StartUninstall(dir, purge);
            // Step 2 of the uninstall stepper.
            BeginWork("Removing 56K-GSM", "Cleaning up after ourselves.", step: 2);
            _cts = new CancellationTokenSource();
            var progress = new Progress<InstallProgress>(OnProgress);

            try
            {
                // Same threading pattern as StartInstall: work on a pool thread, result and errors
                // handled back on the UI thread.
                var result = await Task.Run(() => Uninstaller.Uninstall(dir, purge, progress, _cts.Token));
                ShowUninstallDone(result);
            }
            catch (OperationCanceledException)
            {
                SetupLog.Warn("Uninstall cancelled");
                ShowError("Removal was cancelled before it finished.");
            }
            catch (Exception ex)
            {
                SetupLog.Error("Uninstall failed", ex);
                ShowError(ex.Message);
            }
        }

        private void ShowUninstallDone(UninstallResult result)
        {
            _working = false;
            BtnClose.IsEnabled = true;

            DoneTitle.Text = "56K-GSM Removed";
            DoneTagline.Text = "Cleanup complete.";
            DoneSummaryCard.Visibility = Visibility.Collapsed;
            DoneBody.Visibility = Visibility.Visible;
            // A non-null KeptDataDir means user data was left behind, and its folder is named in
            // the message.
            DoneBody.Text = result.KeptDataDir is not null
                ? $"Your servers, configs and backups are still safely kept in {result.KeptDataDir}, so a future install picks up right where you left off. Delete that folder any time if you wish to remove them permanently."
                : "All files, configs and shortcuts have been removed from this PC.";

            // Copied into a new list so the failure summary can be appended without changing the
            // result's own list.
            var notes = new List<string>(result.Notes);
            // Only the first three failed items are named; five failures show a count of 5 and
            // three paths.
            if (result.Failures.Count > 0)
                notes.Add($"Couldn't remove {result.Failures.Count} item(s), probably in use. Restart Windows and delete: " +
                          string.Join(", ", result.Failures.Take(3)));
            SetNotes(notes);

            // Hiding ChkLaunch also stops OnFinishClick from launching anything after a removal.
            ChkLaunch.Visibility = Visibility.Collapsed;
            BtnOpenWeb.Visibility = Visibility.Collapsed;
            BtnFinish.Content = "Close";
            // Step 3 of the uninstall stepper.
            ShowPage(PageDone, 3);
            PlayDoneAnimation();
        }

        // ---- progress bits ------------------------------------------------------------

        private void BeginWork(string title, string subtitle, int step)
        {
            _working = true;
            BtnClose.IsEnabled = false;
            ProgTitle.Text = title;
            ProgSubtitle.Text = subtitle;
            ProgStatus.Text = "Getting ready";
            ProgDetail.Text = string.Empty;
            ProgPercent.Text = "0%";
            // Drop any value animation still running from an earlier run so the bar starts from 0.
            Bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
            Bar.Value = 0;
            ShowPage(PageProgress, step);
        }

        private void OnProgress(InstallProgress p)
        {
            // Clamped to 0–100: a fraction of 1.2 shows 100%, a negative one 0%.
            var pct = Math.Max(0, Math.Min(100, p.Fraction * 100));
            // Animates from the bar's current value to the new one over 240 ms instead of jumping.
            Bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
                new DoubleAnimation(pct, TimeSpan.FromMilliseconds(240)));
            // Truncated rather than rounded, so 99.7 reads 99%.
            ProgPercent.Text = ((int)pct).ToString() + "%";
            ProgStatus.Text = p.Status;
            ProgDetail.Text = p.Detail;
        }

        private void SetNotes(IEnumerable<string> notes)
        {
            // An empty sequence joins to an empty string, which collapses the block.
            var joined = string.Join(Environment.NewLine, notes);
            DoneNotes.Text = joined;
            DoneNotes.Visibility = joined.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void PlayDoneAnimation()
        {
            // The tick "draws" itself in after everything else has landed.
            DoneTick.StrokeDashArray = new DoubleCollection { 14, 14 };
            // Dash and gap are both 14, so moving the offset from 14 to 0 sweeps the dash into
            // place over 520 ms, after a 180 ms delay.
            DoneTick.BeginAnimation(Shape.StrokeDashOffsetProperty,
                new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(520))
                { BeginTime = TimeSpan.FromMilliseconds(180), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            // The ring fades in at once and finishes before the tick is fully drawn.
            DoneRing.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));
        }

        private void ShowError(string message)
        {
            // Clears the busy flag so the window can be closed from the error page.
            _working = false;
            BtnClose.IsEnabled = true;
            ErrorMessage.Text = message;
            ErrorLog.Text = $"Technical details were saved to {SetupLog.FilePath}";
            // Retry appears only once a run has been started; PrepareUninstall clears it for the
            // nothing-installed case.
            BtnRetry.Visibility = _retry is null ? Visibility.Collapsed : Visibility.Visible;
            // Keeps the stepper on the step where the failure occurred.
            ShowPage(PageError, _step);
        }

        /// <summary>
        /// Reruns the captured operation; each rerun resets the progress page through BeginWork.
        /// </summary>
        private void OnRetryClick(object sender, RoutedEventArgs e) => _retry?.Invoke();

        // ---- final page ---------------------------------------------------------------

        private void OnFinishClick(object sender, RoutedEventArgs e)
        {
            // Checking visibility keeps a checked but hidden box from launching anything after an
            // uninstall.
            if (ChkLaunch.Visibility == Visibility.Visible && ChkLaunch.IsChecked == true)
                LaunchApp();
            // _working is false on the done page, so OnClosing lets this close through.
            Close();
        }

        private async void OnOpenWebClick(object sender, RoutedEventArgs e)
        {
            if (ChkLaunch.Visibility == Visibility.Visible && ChkLaunch.IsChecked == true)
                LaunchApp();

            // Waits 2.5 s after any launch before opening the dashboard; being awaited, it doesn't
            // block the UI thread.
            await Task.Delay(2500);

            try
            {
                // Shell execute hands the URL to the default browser.
                var psi = new ProcessStartInfo(CloudDashboardUrl) { UseShellExecute = true };
                // Only the Process object is disposed; the started browser keeps running.
                Process.Start(psi)?.Dispose();
            }
            catch (Win32Exception ex)
            {
                // A browser failure is only logged; the user sees no message.
                SetupLog.Warn($"Couldn't open the browser: {ex.Message}");
            }
        }

        private void LaunchApp()
        {
            // Does nothing if the app was already launched or no install finished in this window.
            if (_launched || _installedDir.Length == 0) return;
            _launched = true;
            try
            {
                // The executable path is built from the install folder, and that folder is also
                // the working directory.
                var psi = new ProcessStartInfo(Path.Combine(_installedDir, AppInfo.ExeName))
                {
                    WorkingDirectory = _installedDir,
                    UseShellExecute = true,
                };
                Process.Start(psi)?.Dispose();
            }
            catch (Win32Exception ex)
            {
                SetupLog.Error("Couldn't launch 56K-GSM", ex);
                // Unlike the browser failure, a launch failure is shown to the user as well as
                // logged.
                MessageBox.Show(this, $"56K-GSM is installed but couldn't be started: {ex.Message}",
                    "56K-GSM Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ---- chrome buttons -----------------------------------------------------------

        private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>
        /// Goes through OnClosing, so it is refused while work runs; BtnClose is also disabled
        /// then.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
    }
}
