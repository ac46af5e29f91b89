/*
 * Runs one game server recipe's build inside a window and then sets the server up. It reserves a
 * server slot and install folder, starts the build process through ForgeCompiledServer, streams
 * the process output into a terminal box, and turns progress values and log markers into four
 * coloured stage cards. While a run is active, a 250 ms dispatcher timer shows the elapsed time
 * and the number of files under the install folder. Success is decided by checking the built
 * target on disk; the guided setup fields are then written to the server config and the game's own
 * config, and the user can start the server. _isCompiling links the run, the Stop/Close button and
 * Re-Run, and a static PIN event, filtered by slot id, fills the PIN box.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EltaVo.Functions;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using Button = Wpf.Ui.Controls.Button;
using TextBox = Wpf.Ui.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using ComboBox = System.Windows.Controls.ComboBox;

namespace EltaVo.Views
{
    /// <summary>
    /// Server Forge Compiler & Setup Studio Window.
    /// Attaches to live PowerShell compiler process, streams output, updates smooth stage cards,
    /// monitors extraction file count/slot telemetry, captures txAdmin PIN, and pre-configures
    /// license keys and client asset paths automatically on success.
    /// </summary>
    public partial class ForgeCompilerWindow : FluentWindow
    {
        /// <summary>
        /// Static brushes for the four stage-card states (idle, active, done, error), each with a
        /// background, border and header colour. They are built once and shared by every window
        /// instance; SetStageVisual and the status texts pick from them.
        /// </summary>
        private static readonly SolidColorBrush BrushStageIdleBg = new((Color)ColorConverter.ConvertFromString("#181818"));
        private static readonly SolidColorBrush BrushStageIdleBorder = new((Color)ColorConverter.ConvertFromString("#2D2D2D"));
        private static readonly SolidColorBrush BrushStageIdleHeader = new((Color)ColorConverter.ConvertFromString("#8A8275"));

        private static readonly SolidColorBrush BrushStageActiveBg = new((Color)ColorConverter.ConvertFromString("#241D11"));
        private static readonly SolidColorBrush BrushStageActiveBorder = new((Color)ColorConverter.ConvertFromString("#E8A020"));
        private static readonly SolidColorBrush BrushStageActiveHeader = new((Color)ColorConverter.ConvertFromString("#E8A020"));

        private static readonly SolidColorBrush BrushStageDoneBg = new((Color)ColorConverter.ConvertFromString("#112217"));
        private static readonly SolidColorBrush BrushStageDoneBorder = new((Color)ColorConverter.ConvertFromString("#22C55E"));
        private static readonly SolidColorBrush BrushStageDoneHeader = new((Color)ColorConverter.ConvertFromString("#22C55E"));

        private static readonly SolidColorBrush BrushStageErrorBg = new((Color)ColorConverter.ConvertFromString("#261212"));
        private static readonly SolidColorBrush BrushStageErrorBorder = new((Color)ColorConverter.ConvertFromString("#EF4444"));
        private static readonly SolidColorBrush BrushStageErrorHeader = new((Color)ColorConverter.ConvertFromString("#EF4444"));

        /// <summary>
        /// The recipe is fixed for the window's lifetime. The constructor throws on null, so later
        /// code never null-checks it, except the selection handler that can run before the
        /// constructor assigns it.
        /// </summary>
        private readonly ForgeRecipe _recipe;
        /// <summary>
        /// Holds the reserved slot. A run creates a new one only if this is null or has an empty
        /// ServerID, so Re-Run keeps building into the same slot and folder.
        /// </summary>
        private ServerConfig _serverConfig;
        /// <summary>
        /// Created fresh at the start of each run. The save and launch paths return early while it
        /// is still null, which is the case before the first Install call.
        /// </summary>
        private GameServer.Engine.ForgeCompiledServer _forgeServer;
        /// <summary>
        /// The build process of the current run. It is disposed in the compile method's finally
        /// block, so other code only touches it while _isCompiling is true.
        /// </summary>
        private Process? _activeProcess;
        /// <summary>
        /// Re-entrancy guard. It is set for the whole compile method, including the time after a
        /// Stop click until the output pipes close, and it decides whether the Stop/Close button
        /// stops or closes.
        /// </summary>
        private bool _isCompiling = false;
        /// <summary>
        /// Makes sure only the first Loaded event starts a build automatically; later runs come
        /// from Re-Run.
        /// </summary>
        private bool _hasStartedOnce = false;
        private readonly Stopwatch _stopwatch = new();
        private readonly System.Windows.Threading.DispatcherTimer _telemetryTimer;
        private string _installPath = string.Empty;
        /// <summary>
        /// Last PIN received for this slot. It stays empty until the event fires, and in that case
        /// the open-panel button uses the bare URL without the fragment.
        /// </summary>
        private string _detectedTxAdminPin = string.Empty;

        /// <summary>
        /// Set to true only after the on-disk check passes and the setup has been saved. It is
        /// reset to false at the start of every run, so it reflects the latest run, and it stays
        /// readable after the window closes.
        /// </summary>
        public bool CompilationSucceeded { get; private set; } = false;

        public ForgeCompilerWindow(ForgeRecipe recipe, ImageSource? bannerImage = null)
        {
            InitializeComponent();
            _recipe = recipe ?? throw new ArgumentNullException(nameof(recipe));

            // Populate Header & Metadata
            Text_RecipeTitle.Text = _recipe.FullName;
            Text_EngineBadge.Text = _recipe.EngineBadge;
            Text_SetupBadge.Text = _recipe.SetupReadinessBadge;
            // The subtitle joins the start path, toolchain summary and universe with bullet
            // separators on a single line.
            Text_RecipeSubtitle.Text = $"Target: {_recipe.StartPath}  •  Toolchains: {_recipe.ToolchainsSummary}  •  Universe: {_recipe.Universe}";
            Text_GuidedWalkthrough.Text = _recipe.GuidedWalkthroughText;

            // Load banner: supplied image, otherwise the resolved game artwork
            if (bannerImage != null)
            {
                Img_RecipeBanner.Source = bannerImage;
            }
            else
            {
                // With no banner passed in, the image is resolved from the recipe's full name and
                // store app id.
                string url = GameImageResolver.GetGameImageUrl(_recipe.FullName, _recipe.StoreAppId);
                Img_RecipeBanner.Source = GameImageResolver.LoadImageSource(url, _recipe.FullName);
            }

            // 1. Initialize Guided Setup Studio Forms
            ConfigureGuidedSetupPanels();

            // 2. Compute Server Slot & Install Paths
            _serverConfig = new ServerConfig(null);
            // ServerConfig(null) supplies the slot id. The install path and the default server
            // name are derived from it here so the header shows them before any build starts.
            string serverId = _serverConfig.ServerID;
            _installPath = ServerPath.GetServersServerFiles(serverId);
            // The default name matches the fallback used in SaveCurrentSetupAndConfig when the
            // name box is left blank.
            TextBox_ServerName.Text = $"56K-GSM - {_recipe.ShortName} #{serverId}";
            TextBox_ServerPort.Text = _recipe.DefaultPort;
            Text_SlotBadge.Text = $"Slot: #{serverId}";
            Text_InstallPathHeader.Text = _installPath;

            // 3. Subscribe to txAdmin PIN Detected Event
            GameServer.Engine.ForgeCompiledServer.TxAdminPinDetected += OnTxAdminPinDetected;

            // 4. Initialize Telemetry Timer (ticks every 250ms for smooth time & file count updates)
            _telemetryTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            // The timer is only created here. StartCompilationAsync starts it, and the finally
            // block, Stop and Closing stop it.
            _telemetryTimer.Tick += TelemetryTimer_Tick;
        }

        /// <summary>
        /// Shows the setup panels the recipe asks for. Several can be visible together, and the
        /// standalone note appears only when none of the three flags is set.
        /// </summary>
        private void ConfigureGuidedSetupPanels()
        {
            bool hasGuidedFields = false;

            // A. txAdmin Setup Panel
            if (_recipe.SupportsTxAdmin)
            {
                Panel_TxAdminSetup.Visibility = Visibility.Visible;
                Btn_OpenTxAdmin.Visibility = Visibility.Visible;
                // The launch button label changes only in this branch. The combo handler later
                // switches it between the panel label and the headless label.
                Btn_ApplyAndLaunch.Content = "Start Server & Launch txAdmin (:40120)";
                hasGuidedFields = true;
            }

            // B. License Key Setup Panel
            if (_recipe.RequiresLicenseKey)
            {
                Panel_LicenseKeySetup.Visibility = Visibility.Visible;
                Text_LicenseKeyLabel.Text = _recipe.LicenseKeyLabel;
                TextBox_LicenseKey.PlaceholderText = _recipe.LicenseKeyPlaceholder;
                // The key portal button is hidden when the recipe has no portal URL, which matches
                // the click handler's own blank check.
                Btn_OpenKeyPortal.Visibility = string.IsNullOrWhiteSpace(_recipe.LicenseKeyPortalUrl) ? Visibility.Collapsed : Visibility.Visible;
                hasGuidedFields = true;
            }

            // C. Client Folder Setup Panel
            if (_recipe.RequiresClientAssets)
            {
                Panel_ClientAssetsSetup.Visibility = Visibility.Visible;
                // An auto-detected client folder fills the box only when one is found; an empty
                // result leaves any existing text in place.
                string autoPath = _recipe.AutoDetectClientGameFolder();
                if (!string.IsNullOrEmpty(autoPath))
                {
                    TextBox_ClientGamePath.Text = autoPath;
                }
                hasGuidedFields = true;
            }

            // D. Standalone Pre-Configured Ready Panel
            if (!hasGuidedFields)
            {
                Panel_StandaloneReady.Visibility = Visibility.Visible;
                Text_StandaloneReadyNote.Text = $"56K-GSM automatically generates '{_recipe.ConfigFilePath}' on port {_recipe.DefaultPort} and provisions all required portable runtimes. Once Stage 4 completes, click 'Apply Setup & Launch Server' below to start hosting immediately!";
            }
        }

        /// <summary>
        /// The handler may be raised from a non-UI thread and for any server, so it returns on a
        /// null config or a slot id that differs (case-insensitive), then marshals all UI work
        /// through the dispatcher. Storing the PIN here also lets Btn_OpenTxAdmin_Click open the
        /// panel with the PIN as the URL fragment.
        /// </summary>
        private void OnTxAdminPinDetected(string serverId, string pin)
        {
            if (_serverConfig == null || !_serverConfig.ServerID.Equals(serverId, StringComparison.OrdinalIgnoreCase)) return;

            Dispatcher.InvokeAsync(() =>
            {
                _detectedTxAdminPin = pin;
                Text_TxAdminPin.Text = pin;
                Text_LiveStatus.Foreground = BrushStageDoneHeader;
                Text_LiveStatus.Text = $"txAdmin Ready at http://localhost:40120 — Enter Master Account PIN: {pin}";

                AppendTerminalLine("================================================================================");
                AppendTerminalLine($"  [txAdmin READY] Web Setup Wizard is running at: http://localhost:40120/#{pin}");
                AppendTerminalLine($"  [txAdmin PIN]   4-Digit Master Account PIN    : {pin}");
                AppendTerminalLine("================================================================================");
            });
        }

        /// <summary>
        /// async void is required by the event signature. The flag is set before awaiting, so a
        /// second Loaded during the build cannot start another run.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_hasStartedOnce)
            {
                _hasStartedOnce = true;
                await StartCompilationAsync();
            }
        }

        /// <summary>
        /// Also called directly once after the process exits, with a null sender, so the badges
        /// show final values even though the timer has already stopped.
        /// </summary>
        private void TelemetryTimer_Tick(object sender, EventArgs e)
        {
            // Update Elapsed Timer
            if (_stopwatch.IsRunning)
            {
                var elapsed = _stopwatch.Elapsed;
                // Tenths come from whole milliseconds divided by 100. For example, an elapsed time
                // of 2 min 5.37 s shows as "Elapsed: 02:05.3s".
                Text_ElapsedBadge.Text = $"Elapsed: {elapsed.Minutes:00}:{elapsed.Seconds:00}.{(elapsed.Milliseconds / 100):0}s";
            }

            // Update Live File Count in Install Path
            if (!string.IsNullOrEmpty(_installPath) && Directory.Exists(_installPath))
            {
                try
                {
                    // Walks the whole install tree on every tick. Any exception, for example a
                    // file vanishing while files are being extracted, is swallowed and the
                    // previous count stays on screen.
                    int count = Directory.GetFiles(_installPath, "*", SearchOption.AllDirectories).Length;
                    Text_FileCountBadge.Text = $"Files: {count:N0}";
                }
                catch { }
            }
        }

        /// <summary>
        /// Paints all four cards from one stage number. Cards before it are done, the active card
        /// is active or error, and later cards are idle; allCompleted paints every card done
        /// regardless. Example: activeStage 3 with hasError gives cards 1 and 2 done, card 3 error
        /// and card 4 idle.
        /// </summary>
        private void SetStageVisual(int activeStage, bool allCompleted = false, bool hasError = false)
        {
            // Both arrays must keep the same order and length of four, because the loop indexes
            // them together.
            Border[] cards = { Card_Stage1, Card_Stage2, Card_Stage3, Card_Stage4 };
            TextBlock[] headers = { Text_Stage1Header, Text_Stage2Header, Text_Stage3Header, Text_Stage4Header };

            for (int i = 0; i < 4; i++)
            {
                int stageNum = i + 1;
                if (allCompleted)
                {
                    cards[i].Background = BrushStageDoneBg;
                    cards[i].BorderBrush = BrushStageDoneBorder;
                    headers[i].Foreground = BrushStageDoneHeader;
                }
                else if (stageNum < activeStage)
                {
                    cards[i].Background = BrushStageDoneBg;
                    cards[i].BorderBrush = BrushStageDoneBorder;
                    headers[i].Foreground = BrushStageDoneHeader;
                }
                else if (stageNum == activeStage)
                {
                    if (hasError)
                    {
                        cards[i].Background = BrushStageErrorBg;
                        cards[i].BorderBrush = BrushStageErrorBorder;
                        headers[i].Foreground = BrushStageErrorHeader;
                    }
                    else
                    {
                        cards[i].Background = BrushStageActiveBg;
                        cards[i].BorderBrush = BrushStageActiveBorder;
                        headers[i].Foreground = BrushStageActiveHeader;
                    }
                }
                else
                {
                    cards[i].Background = BrushStageIdleBg;
                    cards[i].BorderBrush = BrushStageIdleBorder;
                    headers[i].Foreground = BrushStageIdleHeader;
                }
            }
        }

        /// <summary>
        /// One full build run. It resets the UI, prepares the slot folder, starts the process via
        /// Install, pumps stdout and stderr on pool threads into the UI, waits for both streams and
        /// the exit, then judges success by IsInstallValid rather than by exit code. Every path,
        /// including exceptions, ends in the finally block.
        /// </summary>
        private async Task StartCompilationAsync()
        {
            // Re-Run and Loaded both call in here, so this guard stops a second run from
            // overlapping an active one.
            if (_isCompiling) return;

            _isCompiling = true;
            CompilationSucceeded = false;
            Btn_Recompile.IsEnabled = false;
            Btn_ApplyAndLaunch.IsEnabled = false;
            Btn_CancelOrClose.Content = "Stop Compilation";
            Btn_CancelOrClose.Appearance = ControlAppearance.Secondary;

            TextBox_CompilerOutput.Clear();
            Progress_Compile.IsIndeterminate = false;
            // The bar starts at 4% rather than 0, and stage 1 is marked active before the process
            // exists.
            Progress_Compile.Value = 4;
            Text_PercentBadge.Text = "4%";
            Badge_LivePulse.Background = BrushStageActiveHeader;
            Text_LiveStatus.Foreground = BrushStageActiveHeader;
            SetStageVisual(1);
            Text_Stage1Status.Text = "Checking Toolchains...";
            Text_Stage2Status.Text = "Pending...";
            Text_Stage3Status.Text = "Pending...";
            Text_Stage4Status.Text = "Pending...";

            // Captured by the stdout callback and updated only inside dispatcher callbacks, so it
            // is read and written on the UI thread. The catch and failure paths use it to colour
            // the stage that was reached.
            int currentStage = 1;

            try
            {
                // Ensure destination server directory is prepared
                if (_serverConfig == null || string.IsNullOrEmpty(_serverConfig.ServerID))
                {
                    _serverConfig = new ServerConfig(null);
                }
                string serverId = _serverConfig.ServerID;
                _installPath = ServerPath.GetServersServerFiles(serverId);
                // The files folder is created first, then the config's own server directory, so
                // the timer and Open Folder have a real path to look at.
                Directory.CreateDirectory(_installPath);
                _serverConfig.CreateServerDirectory();

                Text_SlotBadge.Text = $"Slot: #{serverId}";
                Text_InstallPathHeader.Text = _installPath;

                // The default port applies only when Text is null. An empty box gives an empty
                // string, which skips SetPort below and leaves the port as the server object chose
                // it.
                string targetPort = TextBox_ServerPort.Text?.Trim() ?? _recipe.DefaultPort;

                AppendTerminalLine("================================================================================");
                AppendTerminalLine("  56K-GSM SERVER FORGE // GUIDED COMPILER & SETUP STUDIO");
                AppendTerminalLine($"  Target Recipe : {_recipe.FullName} ({_recipe.EngineBadge})");
                AppendTerminalLine($"  Setup Profile : {_recipe.SetupReadinessBadge}");
                AppendTerminalLine($"  Server Slot   : #{serverId}  |  Port: {targetPort}");
                AppendTerminalLine($"  Workspace     : {_installPath}");
                AppendTerminalLine("================================================================================");

                // Restart rather than Start, so a Re-Run counts from zero instead of adding to the
                // previous run's time.
                _stopwatch.Restart();
                _telemetryTimer.Start();

                // Initialize ForgeCompiledServer and set user-selected port before Install()
                _forgeServer = new GameServer.Engine.ForgeCompiledServer(_serverConfig, _recipe);
                if (!string.IsNullOrWhiteSpace(targetPort))
                {
                    // The port is set before Install so the build step sees the user's port; the
                    // save step later sets it again from the box.
                    _forgeServer.SetPort(targetPort);
                }

                // Execute PowerShell compiler and capture the returned Process object
                _activeProcess = await _forgeServer.Install();
                // Install gave no process to watch. This is shown as an error on stage 1, and the
                // return still goes through the finally block, which re-enables Re-Run.
                if (_activeProcess == null)
                {
                    SetStageVisual(1, false, true);
                    Text_LiveStatus.Text = "Failed to start PowerShell compiler process.";
                    Text_LiveStatus.Foreground = BrushStageErrorHeader;
                    Badge_LivePulse.Background = BrushStageErrorHeader;
                    return;
                }

                // Listen to live standard output and error streams
                Regex progressRegex = new(@"progress:\s*([0-9]+(?:\.[0-9]+)?)", RegexOptions.IgnoreCase);

                // Reads stdout on a pool thread and awaits each dispatcher call. Lines are
                // therefore handled on the UI thread in order, and reading waits until the UI has
                // handled each one.
                Task stdoutTask = Task.Run(async () =>
                {
                    string line;
                    using var reader = _activeProcess.StandardOutput;
                    // ReadLineAsync returns null only at end of stream, which happens when the
                    // process exits or is killed, so the loop ends with the process.
                    while ((line = await reader.ReadLineAsync()!) != null)
                    {
                        // Copies the line into a local so each queued callback keeps its own text.
                        string captured = line;
                        await Dispatcher.InvokeAsync(() =>
                        {
                            var match = progressRegex.Match(captured);
                            // Invariant culture keeps "." as the decimal mark whatever the UI
                            // locale is. Progress lines update the bar and are not written to the
                            // terminal.
                            if (match.Success && double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double progVal))
                            {
                                Progress_Compile.IsIndeterminate = false;
                                Progress_Compile.Value = progVal;
                                Text_PercentBadge.Text = $"{progVal:F0}%";

                                // The thresholds 88, 45 and 20 are checked highest first and only
                                // move forward. For example, a first value of 50 while on stage 1
                                // jumps straight to stage 3, with stage 2 painted done; a later
                                // value of 30 changes nothing. Progress of 62.4 shows "62%".
                                if (progVal >= 88 && currentStage < 4)
                                {
                                    currentStage = 4;
                                    SetStageVisual(4);
                                    Text_Stage1Status.Text = "Toolchains Ready";
                                    Text_Stage2Status.Text = "Assets Acquired";
                                    Text_Stage3Status.Text = "Binaries Built";
                                    Text_Stage4Status.Text = "Verifying Build...";
                                }
                                else if (progVal >= 45 && currentStage < 3)
                                {
                                    currentStage = 3;
                                    SetStageVisual(3);
                                    Text_Stage1Status.Text = "Toolchains Ready";
                                    Text_Stage2Status.Text = "Assets Acquired";
                                    Text_Stage3Status.Text = "Compiling & Unpacking...";
                                }
                                else if (progVal >= 20 && currentStage < 2)
                                {
                                    currentStage = 2;
                                    SetStageVisual(2);
                                    Text_Stage1Status.Text = "Toolchains Ready";
                                    Text_Stage2Status.Text = "Downloading Source...";
                                }
                            }
                            else
                            {
                                // Dynamic stage detection via log context
                                if (captured.IndexOf("[FORGE STAGE 1", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    currentStage = 1;
                                    SetStageVisual(1);
                                    Text_LiveStatus.Text = captured;
                                }
                                else if (captured.IndexOf("[FORGE STAGE 2", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    currentStage = 2;
                                    SetStageVisual(2);
                                    Text_Stage1Status.Text = "Toolchains Ready";
                                    Text_Stage2Status.Text = "Fetching Upstream...";
                                    Text_LiveStatus.Text = captured;
                                }
                                else if (captured.IndexOf("[FORGE]", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                         captured.IndexOf("[FORGE STAGE", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    // Keywords inside a generic marker line raise the stage to at
                                    // least 3 but never lower it.
                                    if (captured.IndexOf("Extracting", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        captured.IndexOf("Building", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        captured.IndexOf("Compiling", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        currentStage = Math.Max(currentStage, 3);
                                        SetStageVisual(currentStage);
                                        Text_Stage2Status.Text = "Assets Acquired";
                                        Text_Stage3Status.Text = "Unpacking / Building...";
                                    }
                                    Text_LiveStatus.Text = captured;
                                }

                                // Only non-progress lines reach the terminal; marker lines also
                                // become the live status text.
                                AppendTerminalLine(captured);
                            }
                        });
                    }
                });

                // stderr is drained in parallel with stdout so neither pipe fills and stalls the
                // process. Blank lines are dropped, and the rest are shown with a "[STREAM]"
                // prefix.
                Task stderrTask = Task.Run(async () =>
                {
                    string line;
                    using var reader = _activeProcess.StandardError;
                    while ((line = await reader.ReadLineAsync()!) != null)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            string captured = line;
                            await Dispatcher.InvokeAsync(() =>
                            {
                                AppendTerminalLine($"[STREAM] {captured}");
                            });
                        }
                    }
                });

                // Await completion of forge compiler process
                await Task.WhenAll(stdoutTask, stderrTask, _activeProcess.WaitForExitAsync());

                _stopwatch.Stop();
                // Refreshes the elapsed and file-count badges one last time, since the timer may
                // not tick again before the finally block stops it.
                TelemetryTimer_Tick(null!, EventArgs.Empty);

                // Read only for the failure message; a non-zero exit with a valid target still
                // counts as success.
                int exitCode = _activeProcess.ExitCode;

                // Verify build success by targeting the actual compiled StartPath/executable
                if (_forgeServer.IsInstallValid())
                {
                    // The target found on disk means success, so every card is painted done and
                    // the setup is saved before success is announced.
                    SetStageVisual(4, true, false);
                    Text_Stage1Status.Text = "Toolchains Ready";
                    Text_Stage2Status.Text = "Assets Acquired";
                    Text_Stage3Status.Text = "Binaries Built";
                    Text_Stage4Status.Text = $"Registered Slot #{serverId}";
                    // Writes the configs with whatever the form holds now. The launch button saves
                    // again, so edits made after the build are not lost.
                    SaveCurrentSetupAndConfig();

                    Progress_Compile.Value = 100;
                    Text_PercentBadge.Text = "100%";
                    Badge_LivePulse.Background = BrushStageDoneHeader;
                    Text_LiveStatus.Foreground = BrushStageDoneHeader;

                    Text_LiveStatus.Text = _recipe.SupportsTxAdmin
                        ? "Compilation Complete! Click 'Start Server & Launch txAdmin (:40120)' below to finish setup."
                        : $"Compilation Complete! Click 'Apply Setup & Launch Server' below to start Server #{serverId}.";

                    AppendTerminalLine("================================================================================");
                    AppendTerminalLine($"[SUCCESS] {_recipe.FullName} compiled and registered as Server #{serverId}!");
                    AppendTerminalLine($"[SUCCESS] Entrypoint verified: {_forgeServer.ResolveInstalledTargetPath()}");
                    // Only one next-step hint is shown, chosen in order: the admin panel, then the
                    // license key, then the plain start.
                    if (_recipe.SupportsTxAdmin)
                    {
                        AppendTerminalLine("[NEXT STEP] Click 'Start Server & Launch txAdmin (:40120)' below — 56K-GSM will");
                        AppendTerminalLine("            display your 4-digit PIN above and open txAdmin in your browser!");
                    }
                    else if (_recipe.RequiresLicenseKey)
                    {
                        AppendTerminalLine($"[NEXT STEP] Paste your {_recipe.LicenseKeyLabel} in the Guided Setup box above,");
                        AppendTerminalLine("            then click 'Apply Setup & Launch Server' below!");
                    }
                    else
                    {
                        AppendTerminalLine("[NEXT STEP] Click 'Apply Setup & Launch Server' below to boot your server now!");
                    }
                    AppendTerminalLine("================================================================================");

                    // The flag and the launch button come after the save, so launch is only
                    // possible once a config exists for the slot.
                    CompilationSucceeded = true;
                    Btn_ApplyAndLaunch.IsEnabled = true;
                    Btn_CancelOrClose.Content = "Done // Close Studio";
                    Btn_CancelOrClose.Appearance = ControlAppearance.Secondary;

                    // Trigger refresh of GameManager server list
                    await GameManager.LoadServers();
                }
                else
                {
                    // The error colour goes on the stage that was reached, and the message names
                    // the start path the check looked for.
                    SetStageVisual(currentStage, false, true);
                    Badge_LivePulse.Background = BrushStageErrorHeader;
                    Text_LiveStatus.Foreground = BrushStageErrorHeader;
                    Text_LiveStatus.Text = $"Build finished (Exit {exitCode}), but target binary '{_forgeServer.StartPath}' was not found.";
                    AppendTerminalLine("--------------------------------------------------------------------------------");
                    AppendTerminalLine($"[FORGE DIAGNOSTIC] Expected target binary '{_forgeServer.StartPath}' was not found in:");
                    AppendTerminalLine($"  {_installPath}");
                    AppendTerminalLine("Review the compiler output above or click 'Re-Run Compiler' to retry.");
                    AppendTerminalLine("--------------------------------------------------------------------------------");
                    Btn_CancelOrClose.Content = "Close Window";
                }
            }
            catch (Exception ex)
            {
                _stopwatch.Stop();
                SetStageVisual(currentStage, false, true);
                Badge_LivePulse.Background = BrushStageErrorHeader;
                Text_LiveStatus.Foreground = BrushStageErrorHeader;
                Text_LiveStatus.Text = $"Compiler Error: {ex.Message}";
                AppendTerminalLine($"[COMPILER EXCEPTION] {ex}");
                Btn_CancelOrClose.Content = "Close Window";
            }
            finally
            {
                // This runs on every path, including the early return when no process started, so
                // Re-Run always becomes usable again. The finished process is released; Stop and
                // Close look at it only while _isCompiling is set.
                _telemetryTimer.Stop();
                _isCompiling = false;
                Btn_Recompile.IsEnabled = true;
                _activeProcess?.Dispose();
            }
        }

        /// <summary>
        /// Shared by the success path and the launch button. It pushes the form values into the
        /// build engine first, then into ServerConfig, then writes both config files.
        /// </summary>
        private void SaveCurrentSetupAndConfig()
        {
            // Before any run has created the engine there is nothing to save, so this returns
            // quietly.
            if (_serverConfig == null || _forgeServer == null) return;

            string serverId = _serverConfig.ServerID;
            string serverName = TextBox_ServerName.Text?.Trim() ?? string.Empty;
            // A blank name box falls back to the same default name that the constructor fills in.
            if (string.IsNullOrWhiteSpace(serverName))
            {
                serverName = $"56K-GSM - {_recipe.ShortName} #{serverId}";
            }

            string finalPort = TextBox_ServerPort.Text?.Trim() ?? _recipe.DefaultPort;
            string licenseKey = TextBox_LicenseKey.Text?.Trim() ?? string.Empty;
            string clientPath = TextBox_ClientGamePath.Text?.Trim() ?? string.Empty;

            // Panel mode needs both recipe support and the first combo entry; any other selection
            // means headless.
            bool useTxAdmin = _recipe.SupportsTxAdmin && Combo_TxAdminMode.SelectedIndex == 0;

            // Apply configurations to the ForgeCompiledServer engine & EltaVo.cfg
            _forgeServer.SetPort(finalPort);
            _forgeServer.ApplyGuidedSetup(licenseKey, clientPath, useTxAdmin);

            // The port is applied to the server object first so SetData below saves the same port
            // that is written to the game's config file.
            _serverConfig.ServerIP = _serverConfig.GetIPAddress();
            // An empty port box lets GetAvailablePort pick one, starting from the engine's port
            // and stepping by its increments.
            _serverConfig.ServerPort = string.IsNullOrWhiteSpace(finalPort)
                ? _serverConfig.GetAvailablePort(_forgeServer.Port, _forgeServer.PortIncrements)
                : finalPort;

            _serverConfig.SetData(_recipe.FullName, serverName, _forgeServer);
            // Set after SetData and before the file is written, so the saved config always asks
            // for the embedded console.
            _serverConfig.EmbedConsole = true;
            _serverConfig.CreateEltaVoConfig();

            try
            {
                // A failure to write the game's own config file is ignored so the EltaVo
                // config saved above is kept.
                _forgeServer.CreateServerCFG();
            }
            catch { }
        }

        /// <summary>
        /// The null checks allow this to run before the constructor has set _recipe or before the
        /// button exists. Only recipes with the admin panel relabel the button.
        /// </summary>
        private void Combo_TxAdminMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Btn_ApplyAndLaunch == null || _recipe == null || !_recipe.SupportsTxAdmin) return;
            bool useTx = Combo_TxAdminMode.SelectedIndex == 0;
            Btn_ApplyAndLaunch.Content = useTx
                ? "Start Server & Launch txAdmin (:40120)"
                : "Apply Key & Start Headless Server";
        }

        /// <summary>
        /// Shell execute hands the URL to the system's default handler; failures to open it are
        /// ignored.
        /// </summary>
        private void Btn_OpenKeyPortal_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_recipe.LicenseKeyPortalUrl))
            {
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = _recipe.LicenseKeyPortalUrl, UseShellExecute = true });
                }
                catch { }
            }
        }

        private void Btn_BrowseClientFolder_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms folder dialog. The title comes from the description, and
            // creating new folders is turned off.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = $"Select your installed {_recipe.Universe} client folder",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false
            };

            // Cancelling, or an empty selection, leaves the current path text unchanged.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                TextBox_ClientGamePath.Text = dialog.SelectedPath;
            }
        }

        private void Btn_OpenTxAdmin_Click(object sender, RoutedEventArgs e)
        {
            // Uses the detected PIN as the URL fragment when there is one, otherwise the bare
            // local address.
            string txUrl = string.IsNullOrEmpty(_detectedTxAdminPin) ? "http://localhost:40120" : $"http://localhost:40120/#{_detectedTxAdminPin}";
            try
            {
                Process.Start(new ProcessStartInfo { FileName = txUrl, UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Checks the key rule, saves the form, refreshes the server list, then starts the slot.
        /// The button is disabled while the start is awaited so a double click cannot launch twice.
        /// </summary>
        private async void Btn_ApplyAndLaunch_Click(object sender, RoutedEventArgs e)
        {
            if (_serverConfig == null || _forgeServer == null) return;

            bool useTxAdmin = _recipe.SupportsTxAdmin && Combo_TxAdminMode.SelectedIndex == 0;
            string licenseKey = TextBox_LicenseKey.Text?.Trim() ?? string.Empty;

            // A key is required only in headless mode. In panel mode the launch goes ahead with an
            // empty key.
            if (_recipe.RequiresLicenseKey && !useTxAdmin && string.IsNullOrWhiteSpace(licenseKey))
            {
                Text_LiveStatus.Foreground = BrushStageErrorHeader;
                Text_LiveStatus.Text = $"Please paste your {_recipe.LicenseKeyLabel} above (or switch to txAdmin Mode) before launching!";
                AppendTerminalLine($"[SETUP REQUIRED] {_recipe.ShortName} requires a license/auth key in headless mode. Click 'Get Free Key ↗' above to generate one.");
                return;
            }

            // Save guided setup forms to EltaVo.cfg and the game's config file right now
            SaveCurrentSetupAndConfig();

            // Reload servers in GameManager list
            await GameManager.LoadServers();

            string srvId = _serverConfig.ServerID;
            if (!string.IsNullOrEmpty(srvId))
            {
                Btn_ApplyAndLaunch.IsEnabled = false;
                AppendTerminalLine($"[LAUNCH] Starting Server #{srvId} ({_serverConfig.ServerName})...");

                if (useTxAdmin)
                {
                    Text_LiveStatus.Foreground = BrushStageActiveHeader;
                    Text_LiveStatus.Text = $"Starting FXServer in txAdmin Mode... Waiting for 4-digit PIN & opening http://localhost:40120...";
                    AppendTerminalLine("[txAdmin] Booting FXServer monitor... Watch the TXADMIN PIN box above for your 4-digit PIN!");
                }
                else
                {
                    Text_LiveStatus.Foreground = BrushStageActiveHeader;
                    Text_LiveStatus.Text = $"Starting {_recipe.ShortName} on port {_serverConfig.ServerPort}...";
                }

                await GameManager.StartServer(srvId);

                // In panel mode no success text is written, because the PIN event will replace the
                // status once the panel reports its PIN.
                if (!useTxAdmin)
                {
                    Text_LiveStatus.Foreground = BrushStageDoneHeader;
                    Text_LiveStatus.Text = $"Server #{srvId} is now running on port {_serverConfig.ServerPort}!";
                    AppendTerminalLine($"[RUNNING] {_recipe.ShortName} started! You can monitor live logs in the Console tab.");
                }

                Btn_ApplyAndLaunch.IsEnabled = true;
            }
        }

        /// <summary>
        /// Touches the text box directly, so it must run on the UI thread; the stream readers reach
        /// it only through the dispatcher.
        /// </summary>
        private void AppendTerminalLine(string line)
        {
            TextBox_CompilerOutput.AppendText(line + Environment.NewLine);
            TextBox_CompilerOutput.ScrollToEnd();
        }

        private void Btn_OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_installPath))
            {
                // Creates the folder first so Explorer has something to open even before a build
                // has run.
                Directory.CreateDirectory(_installPath);
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"\"{_installPath}\"",
                        UseShellExecute = true
                    });
                }
                catch { }
            }
        }

        private void Btn_CopyLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw while another process holds the clipboard; that error
                // is ignored and the status is left as it was.
                Clipboard.SetText(TextBox_CompilerOutput.Text ?? string.Empty);
                Text_LiveStatus.Text = "Compiler log copied to clipboard.";
            }
            catch { }
        }

        /// <summary>
        /// A guard on top of the one inside StartCompilationAsync, so a click during a run does
        /// nothing.
        /// </summary>
        private async void Btn_Recompile_Click(object sender, RoutedEventArgs e)
        {
            if (!_isCompiling)
            {
                await StartCompilationAsync();
            }
        }

        private void Btn_CancelOrClose_Click(object sender, RoutedEventArgs e)
        {
            // The button stops the run only while a live process belongs to this run; in every
            // other case it closes the window.
            if (_isCompiling && _activeProcess != null && !_activeProcess.HasExited)
            {
                try
                {
                    // Kill(true) ends the whole process tree, including tools the script started.
                    // Read loops that are still pending finish when the pipes close, and the
                    // compile method's finally then clears _isCompiling and re-enables Re-Run, so a
                    // new run cannot start while the stopped one is still unwinding.
                    _activeProcess.Kill(true);
                }
                catch { }
                // Stops the clock and timer at once, rather than waiting for the finally block, so
                // the badges freeze at the moment of the stop.
                _stopwatch.Stop();
                _telemetryTimer.Stop();

                AppendTerminalLine("[FORGE ABORTED] Compilation stopped by user.");
                Text_LiveStatus.Text = "Compilation stopped by user.";
                Btn_CancelOrClose.Content = "Close Window";
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Closing is never cancelled. The handler removes the static PIN subscription, stops the
        /// timer and kills a still-running build tree, so no process outlives the window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            GameServer.Engine.ForgeCompiledServer.TxAdminPinDetected -= OnTxAdminPinDetected;
            _telemetryTimer.Stop();
            if (_isCompiling && _activeProcess != null && !_activeProcess.HasExited)
            {
                try
                {
                    _activeProcess.Kill(true);
                }
                catch { }
            }
        }
    }
}
