/*
 * Runs a three-step install wizard for a game server. Step 1 lists the games from GameManager with
 * a name filter, step 2 collects a server name and a Steam login choice, and step 3 runs the
 * selected game module's installer and shows its progress. The selected Row and the installer
 * Process are kept in fields so the Next, Install and Cancel handlers can share them. Installing
 * creates a fresh ServerConfig, checks that its files folder is writable, starts the module's
 * installer, streams its stdout and stderr into the log on the UI thread, and then asks the module
 * whether the install is valid. Only a valid install gets an IP, a port and a saved config, after
 * which the server list is reloaded and the window closes.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EltaVo.Functions;
using EltaVo.GameServer.Engine;
using EltaVo.Images;
using EltaVo.Installer;
using Row = EltaVo.Images.Row;

namespace EltaVo
{
    /// <summary>
    /// Interaction logic for InstallServerWindow.xaml
    /// </summary>
    public partial class InstallServerWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Full game list, loaded once in the constructor. Search results are always built from it,
        /// so filtering never drops entries for good.
        /// </summary>
        private List<Row> _allGames = new List<Row>();
        /// <summary>
        /// Set by the list's selection. Next is enabled only while this is non-null, which is why
        /// later steps dereference it with the null-forgiving operator.
        /// </summary>
        private Row? _selectedGame = null;
        /// <summary>
        /// Installer started in step 3. Cancel kills it if it is still running, and the output
        /// readers read its redirected streams.
        /// </summary>
        private Process? _installerProcess;
        public InstallServerWindow()
        {
            InitializeComponent();
            // Must follow InitializeComponent, since it assigns to the GameList control created
            // there.
            LoadGames();
        }

        private void LoadGames()
        {
            _allGames = GameManager.GetAvailableGames();
            GameList.ItemsSource = _allGames;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Both the query and each game name are lowercased, so the Contains match below
            // ignores case.
            string filter = SearchBox.Text.ToLower();
            // An empty or whitespace-only box restores the full list rather than filtering by
            // spaces.
            if (string.IsNullOrWhiteSpace(filter))
            {
                GameList.ItemsSource = _allGames;
                return;
            }

            // Name matches keep the order of the full list.
            var results = _allGames.Where(g => g.Name.ToLower().Contains(filter)).ToList();

            // Allow custom Steam App ID deployments
            if (ulong.TryParse(filter.Trim(), out ulong appId))
            {
                // A purely numeric query such as "730" is also treated as a Steam App ID, and a
                // synthetic row is placed first, ahead of any names containing "730". The trim
                // applies only to parsing, so " 730" still parses while its name match keeps the
                // leading space.
                System.Windows.Media.ImageSource? lazyImage = null;
                try
                {
                    // The header image is requested by URI. If the BitmapImage constructor throws,
                    // the row simply has no image.
                    lazyImage = new System.Windows.Media.Imaging.BitmapImage(new Uri($"https://cdn.akamai.steamstatic.com/steam/apps/{appId}/header.jpg"));
                }
                catch { }
                // The synthetic row carries only Name and Image, and its Name is what later steps
                // pass to the game module lookup.
                results.Insert(0, new Row { Name = $"Custom Steam Server (Steam App {appId})", Image = lazyImage });
            }

            GameList.ItemsSource = results;
        }

        private void GameList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection, or one that is not a Row, yields null and disables Next.
            _selectedGame = GameList.SelectedItem as Row;
            NextButton.IsEnabled = _selectedGame != null;
            
            // Show anonymous login info if applicable
            if (_selectedGame != null)
            {
                // Looks up the game module with a throwaway ServerConfig only to read its login
                // requirement; nothing is installed here.
                var gameServerData = GameServer.Data.Class.Get(_selectedGame.Name, new ServerConfig(), GameManager.PluginsList);
                if (gameServerData != null)
                {
                    // Defaults to anonymous, so a module whose loginAnonymous member cannot be
                    // read does not trigger the warning.
                    bool isAnonymous = true;
                    try
                    {
                        isAnonymous = gameServerData.loginAnonymous;
                    }
                    catch { }

                    // Warns only when the game needs an account and no Steam user is configured.
                    // The selection still succeeds and Next stays enabled.
                    if (!isAnonymous && string.IsNullOrWhiteSpace(AppConfig.SteamUser))
                    {
                        AppDialog.Show(_selectedGame.Name + " REQUIRES a Steam account to download.\n\nPlease go to Settings and enter your Steam credentials first.", "Account Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Next only moves from step 1 to step 2; in any other step the click does nothing.
            if (Step1_SelectGame.Visibility == Visibility.Visible) // Going Step 2
            {
                Step1_SelectGame.Visibility = Visibility.Collapsed;
                Step2_Config.Visibility = Visibility.Visible;
                BackButton.Visibility = Visibility.Visible;
                NextButton.Visibility = Visibility.Collapsed;
                InstallButton.Visibility = Visibility.Visible;

                // Safe to dereference here because Next is enabled only with a selection.
                SelectedGameLabel.Text = "Game: " + _selectedGame!.Name;

                // Suggest default server name
                var tempServerData = new ServerConfig();
                // The suggested name uses the ID of a new ServerConfig. The config actually
                // installed is created separately in InstallButton_Click.
                ServerNameBox.Text = "TELROVEL-GSM - Server #" + tempServerData.ServerID;

                // Check Anonymous Login setting
                var gameServerData = GameServer.Data.Class.Get(_selectedGame.Name, new ServerConfig(), GameManager.PluginsList);
                // Same anonymous-by-default rule as in GameList_SelectionChanged, read again when
                // entering step 2.
                bool isAnonymous = true;
                if (gameServerData != null)
                {
                    try
                    {
                        isAnonymous = gameServerData.loginAnonymous;
                    }
                    catch { }
                }

                bool hasSteamAccount = !string.IsNullOrWhiteSpace(AppConfig.SteamUser);

                // The card shows when an account exists or the game needs one. An account plus an
                // anonymous game gives a visible toggle, unchecked and enabled. No account plus a
                // login-only game gives a visible toggle, checked and locked. No account plus an
                // anonymous game hides the card and leaves the toggle off.
                SteamLoginCard.Visibility = (hasSteamAccount || !isAnonymous) ? Visibility.Visible : Visibility.Collapsed;
                
                if (!isAnonymous)
                {
                    // Login-only games force account use and lock the toggle, so anonymous cannot
                    // be chosen.
                    Toggle_UseSteamAccount.IsChecked = true;
                    Toggle_UseSteamAccount.IsEnabled = false;
                }
                else
                {
                    Toggle_UseSteamAccount.IsChecked = false;
                    Toggle_UseSteamAccount.IsEnabled = hasSteamAccount;
                }
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Back only undoes step 2; once step 3 has started the Back button is hidden.
            if (Step2_Config.Visibility == Visibility.Visible) // Back to Step 1
            {
                Step2_Config.Visibility = Visibility.Collapsed;
                Step1_SelectGame.Visibility = Visibility.Visible;
                BackButton.Visibility = Visibility.Collapsed;
                NextButton.Visibility = Visibility.Visible;
                InstallButton.Visibility = Visibility.Collapsed;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Kills a running installer before closing. If it has already exited or never started,
            // only the window closes.
            if (_installerProcess != null && !_installerProcess.HasExited)
            {
                _installerProcess.Kill();
            }
            this.Close();
        }

        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            string serverName = ServerNameBox.Text;
            // A blank server name leaves the wizard on step 2 with no message.
            if (string.IsNullOrWhiteSpace(serverName))
                return;

            Step2_Config.Visibility = Visibility.Collapsed;
            Step3_Progress.Visibility = Visibility.Visible;
            BackButton.Visibility = Visibility.Collapsed;
            InstallButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Visible;

            var serverData = new ServerConfig();
            // The toggle state from step 2 decides the login mode passed to the module.
            serverData.IsSteamLogin = Toggle_UseSteamAccount.IsChecked == true;
            
            if (serverData.IsSteamLogin)
            {
                // Shown before any work begins, so the user knows to watch the separate console
                // for a Steam Guard prompt.
                AppDialog.Show("You are deploying using a Steam Account. A separate console window (SteamCMD) will open shortly.\n\nIMPORTANT: If you have Steam Guard enabled, you MUST click on that window and type your code there.\n\nDeployment will stay in 'Deploying Server...' until you complete the login in that window.", "Steam Guard - Action Required", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            string serverFilesDir = ServerPath.GetServersServerFiles(serverData.ServerID);
            
            // Ensure deep directory structure exists for Windows Permissions to be granted
            if (!Directory.Exists(serverFilesDir))
            {
                // Creates the whole chain of missing parent folders for the server files path.
                Directory.CreateDirectory(serverFilesDir);
            }
            Directory.CreateDirectory(serverFilesDir);

            // Permission Check (Probe Write with reason)
            try
            {
                // Writes and deletes a probe file to surface permission problems up front. On
                // failure the exception message is logged and the install stops before any module
                // is touched.
                string testPath = Path.Combine(serverFilesDir, "bravania_test.tmp");
                File.WriteAllText(testPath, "test");
                File.Delete(testPath);
            }
            catch (Exception ex)
            {
                ProgressStatusLabel.Text = "Permission Error!";
                InstallProgressBar.IsIndeterminate = false;
                InstallLogTextBlock.Text += $"[ERROR] Access Denied to {serverFilesDir}. Please run TELROVEL-GSM as Administrator." + Environment.NewLine;
                InstallLogTextBlock.Text += $"[REASON] {ex.Message}" + Environment.NewLine;
                NextButton.Visibility = Visibility.Visible;
                return;
            }

            // Runs only after the probe succeeds.
            serverData.CreateServerDirectory();

            // Resolves the module again, now bound to the real serverData, so its install targets
            // this server's folders.
            var gameServerData = GameServer.Data.Class.Get(_selectedGame!.Name, serverData, GameManager.PluginsList);

            if (gameServerData == null)
            {
                ProgressStatusLabel.Text = "Error!";
                InstallLogTextBlock.Text += $"[ERROR] Game module for '{_selectedGame.Name}' not found." + Environment.NewLine;
                NextButton.Visibility = Visibility.Visible;
                return;
            }

            // Stays indeterminate until a parsable progress line arrives from the installer
            // output.
            InstallProgressBar.IsIndeterminate = true;

            try
            {
                InstallLogTextBlock.Text += $"[DEBUG] Starting installation for {_selectedGame.Name}..." + Environment.NewLine;
                
                // The account note is logged only when a Steam user is configured; the login-mode
                // line below is always logged.
                if (!string.IsNullOrWhiteSpace(AppConfig.SteamUser))
                {
                    InstallLogTextBlock.Text += $"[INFO] Steam Account detected ({AppConfig.SteamUser}). {(serverData.IsSteamLogin ? "Using account login." : "Using anonymous login.")}" + Environment.NewLine;
                    if (serverData.IsSteamLogin)
                    {
                        InstallLogTextBlock.Text += $"[ADVISORY] A console window will appear. Please enter your Steam Guard code there if prompted." + Environment.NewLine;
                    }
                }
                
                bool useAnonymous = !serverData.IsSteamLogin;
                InstallLogTextBlock.Text += $"[INFO] Login mode: {(useAnonymous ? "Anonymous" : $"Steam Account ({AppConfig.SteamUser})")}" + Environment.NewLine;

                // SteamCMD-based modules get a SteamCMD self-update first, with its messages
                // routed through AppendInstallLog. Other modules go straight to their installer.
                if (gameServerData is SteamCMDAgent)
                {
                    await SteamCMD.SelfUpdate(AppendInstallLog);
                }
                else
                {
                    InstallLogTextBlock.Text += $"[FORGE] Non-Steam dedicated server detected. Initializing Server Forge Compiler Pipeline..." + Environment.NewLine;
                }
                
                // Launch game server installer
                try
                {
                    // Called through dynamic dispatch with the login flag. Only a binder failure
                    // falls back to the parameterless Install; any exception the installer itself
                    // throws goes to the outer catch.
                    _installerProcess = await gameServerData.Install(useAnonymous);
                }
                catch (RuntimeBinderException)
                {
                    // Module has no login-mode overload
                    _installerProcess = await gameServerData.Install();
                }

                if (_installerProcess != null)
                {
                    // Logs the PID, then reads output and waits for exit on pool threads so the UI
                    // stays responsive.
                    InstallLogTextBlock.Text += $"[DEBUG] Installer process started (PID: {_installerProcess.Id})" + Environment.NewLine;
                    
                    // Regex to parse SteamCMD progress percentages (e.g. "progress: 50.45")
                    Regex progressRegex = new Regex(@"progress:\s*([0-9]+(?:\.[0-9]+)?)", RegexOptions.IgnoreCase);

                    // Async reading of output to prevent deadlocks
                    async Task ReadOutputAsync()
                    {
                        try
                        {
                            // Reads only if the module redirected stdout; otherwise the task
                            // finishes at once. Any read error ends this reader silently, and the
                            // exit wait alone then decides when the install continues.
                            if (_installerProcess.StartInfo.RedirectStandardOutput)
                            {
                                using (var reader = _installerProcess.StandardOutput)
                                {
                                    // Reads raw characters instead of lines because output may be
                                    // separated by carriage returns alone. Both '\r' and '\n' end
                                    // a line, and runs of separators produce nothing because the
                                    // builder is empty.
                                    var buffer = new char[512];
                                    var sb = new StringBuilder();
                                    int charsRead;

                                    while ((charsRead = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                    {
                                        for (int i = 0; i < charsRead; i++)
                                        {
                                            char c = buffer[i];
                                            if (c == '\r' || c == '\n')
                                            {
                                                if (sb.Length > 0)
                                                {
                                                    string line = sb.ToString().Trim();
                                                    sb.Clear();

                                                    if (!string.IsNullOrEmpty(line))
                                                    {
                                                        // Each completed line is its own local, so the
                                                        // queued UI callback keeps that text after the
                                                        // builder is cleared. Callbacks run on the UI thread
                                                        // at Background priority.
                                                        _ = Dispatcher.InvokeAsync(() =>
                                                        {
                                                            var match = progressRegex.Match(line);
                                                            // A line matching "progress: <number>", case
                                                            // ignored, drives the bar: "progress: 7" sets the
                                                            // value to 7 and the label to 7.0%. Parsing uses the
                                                            // invariant culture, so the dot is always the
                                                            // decimal separator. Login, connect and verify lines
                                                            // only change the label, and every line is logged.
                                                            if (match.Success && double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double pct))
                                                            {
                                                                InstallProgressBar.IsIndeterminate = false;
                                                                InstallProgressBar.Value = pct;
                                                                ProgressStatusLabel.Text = $"Downloading server files... ({pct:F1}%)";
                                                            }
                                                            else if (line.Contains("Logging in") || line.Contains("Connecting"))
                                                            {
                                                                ProgressStatusLabel.Text = line;
                                                            }
                                                            else if (line.Contains("Verifying installation") || line.Contains("validating"))
                                                            {
                                                                ProgressStatusLabel.Text = "Verifying installation...";
                                                            }

                                                            InstallLogTextBlock.Text += line + Environment.NewLine;
                                                            LogScrollViewer.ScrollToEnd();
                                                        }, DispatcherPriority.Background);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                sb.Append(c);
                                            }
                                        }
                                    }

                                    // Text left when the stream ends without a trailing newline is
                                    // logged but never checked for progress.
                                    if (sb.Length > 0)
                                    {
                                        string line = sb.ToString().Trim();
                                        if (!string.IsNullOrEmpty(line))
                                        {
                                            _ = Dispatcher.InvokeAsync(() =>
                                            {
                                                InstallLogTextBlock.Text += line + Environment.NewLine;
                                                LogScrollViewer.ScrollToEnd();
                                            }, DispatcherPriority.Background);
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    // Async reading of Error Output
                    async Task ReadErrorOutputAsync()
                    {
                        try
                        {
                            // Stderr is read line by line with a "[STDERR]" prefix, and blank
                            // lines are dropped.
                            if (_installerProcess.StartInfo.RedirectStandardError)
                            {
                                using (var reader = _installerProcess.StandardError)
                                {
                                    string? errLine;
                                    while ((errLine = await reader.ReadLineAsync()) != null)
                                    {
                                        if (!string.IsNullOrWhiteSpace(errLine))
                                        {
                                            _ = Dispatcher.InvokeAsync(() =>
                                            {
                                                InstallLogTextBlock.Text += "[STDERR] " + errLine + Environment.NewLine;
                                                LogScrollViewer.ScrollToEnd();
                                            }, DispatcherPriority.Background);
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    // Wait for process exit on background thread
                    void WaitForProcessExit()
                    {
                        // The blocking wait runs on a pool thread via Task.Run, so the UI thread
                        // is not held while the installer runs.
                        _installerProcess!.WaitForExit();
                    }

                    // Execute tasks concurrently
                    var outputTask = Task.Run(ReadOutputAsync);
                    // All three tasks run in parallel. The await below resumes only when the
                    // process has exited and both stream readers have finished.
                    var errorTask = Task.Run(ReadErrorOutputAsync);
                    var waitTask = Task.Run(WaitForProcessExit);

                    // Wait for all to complete safely
                    await Task.WhenAll(outputTask, errorTask, waitTask);
                    // Staged downloads are finalized for this server ID after the process ends,
                    // and exceptions are swallowed so the validity check still runs.
                    try
                    {
                        string moduleAppId = "";
                        try { moduleAppId = gameServerData.AppId; } catch { }
                        // An AppId getter that throws leaves moduleAppId as "", and finalize is still
                        // attempted with that value. A failure here never stops the validity check
                        // below.
                        SteamCMD.FinalizeStagedDownloads(serverData.ServerID, moduleAppId);
                    }
                    catch { }

                    // ExitCode is read only after the exit wait has completed, since reading it
                    // earlier would throw.
                    Dispatcher.Invoke(() =>
                    {
                        InstallLogTextBlock.Text += $"[DEBUG] Installer process exited with code {_installerProcess.ExitCode}" + Environment.NewLine;
                    });
                }
                else
                {
                    // Without a process nothing is finalized, but the validity check below still
                    // runs and reports the result.
                    InstallLogTextBlock.Text += "[ERROR] Failed to start installer process. Check the logs." + Environment.NewLine;
                }

                // Validate that the game files are actually present before falsely claiming success
                if (gameServerData.IsInstallValid()) 
                {
                    // Set IP and Port in serverData
                    serverData.ServerIP = serverData.GetIPAddress();
                    // IP and port are assigned only for a valid install, and the port request
                    // passes the module's Port and PortIncrements.
                    serverData.ServerPort = serverData.GetAvailablePort(gameServerData.Port, gameServerData.PortIncrements);

                    // Data is set before CreateEltaVoConfig, so the written config holds the game,
                    // name and module values.
                    serverData.SetData(_selectedGame.Name, serverName, gameServerData);
                    serverData.CreateEltaVoConfig();

                    // A failure writing the game's server config file does not undo the install.
                    try { gameServerData.CreateServerCFG(); } catch { }

                    // Track success
                    ProgressStatusLabel.Text = "Installation Successful!";
                    InstallProgressBar.IsIndeterminate = false;
                    InstallProgressBar.Value = 100;
                    InstallLogTextBlock.Text += $"[SUCCESS] {_selectedGame.Name} installed! Window closing..." + Environment.NewLine;

                    // Wait 1.5s then close window
                    await GameManager.LoadServers();
                    // The server list is reloaded before the delay, so it already holds the new
                    // server when this window closes.
                    await Task.Delay(1500);
                    Close();
                }
                else
                {
                    ProgressStatusLabel.Text = "Installation Incomplete";
                    InstallProgressBar.IsIndeterminate = false;

                    // Check file count to give better feedback
                    int count = 0;
                    // Counts all files recursively. An unreadable folder counts as zero and gets
                    // the empty-directory advice.
                    try { count = Directory.GetFiles(serverFilesDir, "*", SearchOption.AllDirectories).Length; } catch { }
                    
                    InstallLogTextBlock.Text += $"[ERROR] Validation failed after deployment. Found {count} files in the server directory." + Environment.NewLine;
                    
                    if (count == 0)
                    {
                        InstallLogTextBlock.Text += "[ADVISORY] The directory is empty. This usually means SteamCMD failed to authenticate or the AppID is incorrect/unavailable." + Environment.NewLine;
                    }
                    else
                    {
                        InstallLogTextBlock.Text += $"[ADVISORY] Expected binary '{gameServerData.StartPath}' was not found. If this is a large download, it may have been interrupted. You can run Update/Validate to resume." + Environment.NewLine;
                    }

                    if (!string.IsNullOrEmpty(gameServerData.Error))
                    {
                        InstallLogTextBlock.Text += $"[REASON] {gameServerData.Error}" + Environment.NewLine;
                    }

                    // The window stays open on the log, and Cancel, relabelled Close, closes it.
                    CancelButton.Visibility = Visibility.Visible;
                    CancelButton.Content = "Close";
                }
            }
            catch (Exception ex)
            {
                // Any exception from the install steps lands here, leaving step 3 visible with the
                // message and stack trace in the log.
                ProgressStatusLabel.Text = "Installation Error!";
                InstallProgressBar.IsIndeterminate = false;
                InstallLogTextBlock.Text += $"[EXCEPTION] {ex.Message}" + Environment.NewLine;
                InstallLogTextBlock.Text += $"[STACKTRACE] {ex.StackTrace}" + Environment.NewLine;
            }
        }

        private void AppendInstallLog(string msg)
        {
            // Queued with InvokeAsync, so SteamCMD.SelfUpdate can call it from any thread without
            // waiting on the UI.
            Dispatcher.InvokeAsync(() => InstallLogTextBlock.Text += msg + Environment.NewLine, DispatcherPriority.Background);
        }
    }
}
