/*
 * Backs a settings page for one managed game server: it loads the server's stored settings into
 * the form, edits the game's own config file as raw text (plus per-group passwords for
 * enshrouded_server.json), and saves both back. InitializeWith must run first, since every handler
 * reads _serverId, and the handlers that call int.Parse on it rely on it being numeric. Save
 * writes the base settings, then the game config file, then mirrors the toggles into the live
 * metadata before reloading the server list and returning to the dashboard. File, backup, restore,
 * repair and removal actions are also here; the heavy ones run on Task.Run while dialogs stay on
 * the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using EltaVo.Functions;
using System.Diagnostics;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace EltaVo
{
    /// <summary>
    /// Interaction logic for ServerSettingsPage.xaml
    /// </summary>
    public partial class ServerSettingsPage : Page
    {
        /// <summary>
        /// Server ID as text; handlers call int.Parse on it, so a non-numeric ID throws inside each
        /// handler's try and ends in its error dialog.
        /// </summary>
        private string _serverId;
        private string _serverGame;

        // Game configuration tracking
        private string _gameConfigPath;
        /// <summary>
        /// Config text as last loaded from or written to disk; saving compares the raw text box
        /// against it to tell whether the user edited anything.
        /// </summary>
        private string _originalRawConfig;

        /// <summary>
        /// Only builds the XAML controls; no data is shown until InitializeWith is called.
        /// </summary>
        public ServerSettingsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets the ID before loading, because LoadServerConfig and every later path lookup build
        /// their paths from _serverId.
        /// </summary>
        public void InitializeWith(string serverId)
        {
            _serverId = serverId;
            Text_ServerNameHeader.Text = "Server Settings (ID: " + serverId + ")";
            LoadServerConfig();
        }

        private void LoadServerConfig()
        {
            try
            {
                // The ServerConfig constructor supplies all values; if it throws, the catch below
                // reports it and the controls keep whatever had been filled so far.
                var s = new ServerConfig(_serverId);
                _serverGame = s.ServerGame;
                Text_ServerGameSub.Text = "Configure server settings for " + s.ServerGame;

                TextBox_ServerName.Text = s.ServerName;
                TextBox_ServerIP.Text = s.ServerIP;
                TextBox_ServerPort.Text = s.ServerPort;
                TextBox_ServerQueryPort.Text = s.ServerQueryPort;
                TextBox_ServerMap.Text = s.ServerMap;
                TextBox_ServerMaxPlayer.Text = s.ServerMaxPlayer;
                TextBox_ServerGSLT.Text = s.ServerGSLT;
                TextBox_ServerParam.Text = s.ServerParam;

                // Index 2 is the fallback when the stored value is not an integer; a stored "4",
                // for example, selects index 4 as it stands, so stored numbers are taken to be
                // combo box positions.
                int priorityIndex = 2; // Default Normal
                if (int.TryParse(s.CPUPriority, out int p))
                {
                    priorityIndex = p;
                }
                ComboBox_CPUPriority.SelectedIndex = priorityIndex;

                Toggle_AutoRestart.IsChecked = s.AutoRestart;
                Toggle_AutoStart.IsChecked = s.AutoStart;
                Toggle_AutoUpdate.IsChecked = s.AutoUpdate;
                Toggle_UpdateOnStart.IsChecked = s.UpdateOnStart;
                Toggle_BackupOnStart.IsChecked = s.BackupOnStart;
                Toggle_DiscordAlert.IsChecked = s.DiscordAlert;
                TextBox_DiscordWebhook.Text = s.DiscordWebhook;
                TextBox_DiscordMessage.Text = s.DiscordMessage;
                Toggle_EmbedConsole.IsChecked = s.EmbedConsole;
                // The game config is loaded last, after the base settings have filled the form.
                Toggle_AutoScroll.IsChecked = s.AutoScroll;

                // Load game-specific configs (e.g. Enshrouded tier passwords)
                LoadGameEngineConfig();
            }
            catch (Exception ex)
            {
                AppDialog.Show("Error loading server settings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Hides both panels and clears the path first, so a reload that no longer finds a config
        /// file shows nothing and leaves Save with no file to write.
        /// </summary>
        private void LoadGameEngineConfig()
        {
            try
            {
                Panel_GameEngineSettings.Visibility = Visibility.Collapsed;
                Panel_GameConfigRaw.Visibility = Visibility.Collapsed;
                _gameConfigPath = null;

                // The game config file is searched for directly in the server files directory, not
                // in its subfolders.
                string configDir = ServerPath.GetServersServerFiles(_serverId);
                if (!Directory.Exists(configDir))
                {
                    return;
                }

                // Enshrouded specific configuration mapping
                string enshroudPath = Path.Combine(configDir, "enshrouded_server.json");
                // enshrouded_server.json is checked before the other names and is the only file
                // parsed as JSON; every other match is shown and saved as plain text.
                if (File.Exists(enshroudPath))
                {
                    _gameConfigPath = enshroudPath;
                    Text_ConfigFileName.Text = "enshrouded_server.json";
                    Text_ConfigFilePath.Text = enshroudPath;

                    string json = File.ReadAllText(enshroudPath);
                    // Storing the text read from disk lets Save decide later whether the raw box
                    // was changed.
                    _originalRawConfig = json;
                    TextBox_GameConfigRaw.Text = json;
                    Panel_GameConfigRaw.Visibility = Visibility.Visible;

                    // Parse userGroups
                    var root = Newtonsoft.Json.Linq.JObject.Parse(json);
                    // The password panel appears only when userGroups is a JSON array; a file
                    // without it shows just the raw editor.
                    if (root["userGroups"] is Newtonsoft.Json.Linq.JArray userGroups)
                    {
                        Panel_GameEngineSettings.Visibility = Visibility.Visible;
                        foreach (var group in userGroups)
                        {
                            // Group names match case-insensitively, so "admin" fills the Admin
                            // box; groups with any other name are ignored, and a missing password
                            // shows as an empty string.
                            string name = group["name"]?.ToString();
                            string password = group["password"]?.ToString() ?? "";

                            if (string.Equals(name, "Admin", StringComparison.OrdinalIgnoreCase))
                            {
                                TextBox_AdminPassword.Text = password;
                            }
                            else if (string.Equals(name, "Friend", StringComparison.OrdinalIgnoreCase))
                            {
                                TextBox_FriendPassword.Text = password;
                            }
                            else if (string.Equals(name, "Guest", StringComparison.OrdinalIgnoreCase))
                            {
                                TextBox_GuestPassword.Text = password;
                            }
                            else if (string.Equals(name, "Visitor", StringComparison.OrdinalIgnoreCase))
                            {
                                TextBox_VisitorPassword.Text = password;
                            }
                        }
                    }
                }
                else
                {
                    // Fallback to check for other engines
                    string[] possibleConfigs = new string[] { "PalWorldSettings.ini", "serverDZ.cfg", "server.cfg", "server_config.json" };
                    // Names are tried in array order and the first file that exists wins; if both
                    // server.cfg and server_config.json are present, server.cfg is loaded.
                    foreach (var fileName in possibleConfigs)
                    {
                        string path = Path.Combine(configDir, fileName);
                        if (File.Exists(path))
                        {
                            _gameConfigPath = path;
                            Text_ConfigFileName.Text = fileName;
                            Text_ConfigFilePath.Text = path;
                            string content = File.ReadAllText(path);
                            _originalRawConfig = content;
                            TextBox_GameConfigRaw.Text = content;
                            Panel_GameConfigRaw.Visibility = Visibility.Visible;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed JSON file also lands here, after the raw text has already been
                // shown, so the user can still see and fix it.
                AppDialog.Show("Error loading the game config file: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each copy button passes its tier's current text box value, which may be a generated
        /// password that has not been saved yet.
        /// </summary>
        private void Button_CopyAdminPass_Click(object sender, RoutedEventArgs e) => CopyPasswordToClipboard(TextBox_AdminPassword.Text, "Admin");
        private void Button_CopyFriendPass_Click(object sender, RoutedEventArgs e) => CopyPasswordToClipboard(TextBox_FriendPassword.Text, "Friend");
        private void Button_CopyGuestPass_Click(object sender, RoutedEventArgs e) => CopyPasswordToClipboard(TextBox_GuestPassword.Text, "Guest");
        private void Button_CopyVisitorPass_Click(object sender, RoutedEventArgs e) => CopyPasswordToClipboard(TextBox_VisitorPassword.Text, "Visitor");

        private void CopyPasswordToClipboard(string password, string tier)
        {
            // Blank or whitespace-only passwords are skipped without a dialog.
            if (string.IsNullOrWhiteSpace(password)) return;
            try
            {
                // If setting the clipboard throws, the exception is caught and no dialog is shown.
                Clipboard.SetText(password);
                AppDialog.Show($"{tier} tier password copied to clipboard!", "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception)
            {
            }
        }

        private void Button_GeneratePasswords_Click(object sender, RoutedEventArgs e)
        {
            // Builds the prefix followed by 8 characters, each drawn from the 62-character
            // alphabet with RandomNumberGenerator.GetInt32(62), which gives an index from 0 to 61;
            // "Admin" yields a 13-character password.
            string GenerateSecurePass(string prefix)
            {
                const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
                string randomPart = new string(Enumerable.Repeat(chars, 8).Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
                return prefix + randomPart;
            }

            // Only the text boxes change here; nothing reaches the file until Save rewrites the
            // userGroups passwords.
            TextBox_AdminPassword.Text = GenerateSecurePass("Admin");
            TextBox_FriendPassword.Text = GenerateSecurePass("Friend");
            TextBox_GuestPassword.Text = GenerateSecurePass("Guest");
            TextBox_VisitorPassword.Text = GenerateSecurePass("Visitor");

            AppDialog.Show("Generated new tier passwords! Click 'Save Server Settings' below to apply them.", "Passwords Generated", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Re-reads the config file from disk, replacing the raw editor text and any unsaved edits
        /// in it.
        /// </summary>
        private void Button_ReloadGameConfig_Click(object sender, RoutedEventArgs e)
        {
            LoadGameEngineConfig();
        }

        private void Button_Save_Click(object sender, RoutedEventArgs e)
        {
            // Steps run in order, and an exception in the base settings skips the game file, the
            // metadata update and the navigation; game file failures are caught on their own so
            // the later steps still run.
            try
            {
                // 1. Save base settings
                ServerConfig.SetSetting(_serverId, "servername", TextBox_ServerName.Text.Trim());
                // Text values are trimmed before storing, so a port typed as " 2456 " is saved as
                // "2456".
                ServerConfig.SetSetting(_serverId, "serverip", TextBox_ServerIP.Text.Trim());
                ServerConfig.SetSetting(_serverId, "serverport", TextBox_ServerPort.Text.Trim());
                ServerConfig.SetSetting(_serverId, "serverqueryport", TextBox_ServerQueryPort.Text.Trim());
                ServerConfig.SetSetting(_serverId, "servermap", TextBox_ServerMap.Text.Trim());
                ServerConfig.SetSetting(_serverId, "servermaxplayer", TextBox_ServerMaxPlayer.Text.Trim());
                ServerConfig.SetSetting(_serverId, "servergslt", TextBox_ServerGSLT.Text.Trim());
                ServerConfig.SetSetting(_serverId, "serverparam", TextBox_ServerParam.Text.Trim());

                // The selected index is stored as text, the same form LoadServerConfig reads back
                // as an index.
                string newPriorityStr = ComboBox_CPUPriority.SelectedIndex.ToString();
                ServerConfig.SetSetting(_serverId, "cpupriority", newPriorityStr);

                // Toggles are stored as "1" or "0"; an unset (null) IsChecked counts as off.
                ServerConfig.SetSetting(_serverId, "autorestart", Toggle_AutoRestart.IsChecked == true ? "1" : "0");
                ServerConfig.SetSetting(_serverId, "autostart", Toggle_AutoStart.IsChecked == true ? "1" : "0");
                ServerConfig.SetSetting(_serverId, "autoupdate", Toggle_AutoUpdate.IsChecked == true ? "1" : "0");
                ServerConfig.SetSetting(_serverId, "updateonstart", Toggle_UpdateOnStart.IsChecked == true ? "1" : "0");
                ServerConfig.SetSetting(_serverId, "backuponstart", Toggle_BackupOnStart.IsChecked == true ? "1" : "0");
                ServerConfig.SetSetting(_serverId, "discordalert", Toggle_DiscordAlert.IsChecked == true ? "1" : "0");
                ServerConfig.SetSetting(_serverId, "discordwebhook", TextBox_DiscordWebhook.Text.Trim());
                ServerConfig.SetSetting(_serverId, "discordmessage", TextBox_DiscordMessage.Text.Trim());
                ServerConfig.SetSetting(_serverId, "embedconsole", Toggle_EmbedConsole.IsChecked == true ? "1" : "0");
                ServerConfig.SetSetting(_serverId, "autoscroll", Toggle_AutoScroll.IsChecked == true ? "1" : "0");

                // 2. Save Game-Specific Parameters / Configs
                if (!string.IsNullOrEmpty(_gameConfigPath) && File.Exists(_gameConfigPath))
                {
                    // The path exists only when LoadGameEngineConfig found a file, and the file
                    // must still exist on disk.
                    try
                    {
                        string fileName = Path.GetFileName(_gameConfigPath);
                        if (fileName.Equals("enshrouded_server.json", StringComparison.OrdinalIgnoreCase))
                        {
                            // Enshrouded uses JSON file
                            string jsonText = File.ReadAllText(_gameConfigPath);
                            // The file is re-read from disk rather than taken from the raw box, so
                            // an unedited box never overwrites external changes made since the
                            // load.
                            var root = Newtonsoft.Json.Linq.JObject.Parse(jsonText);

                            // Apply structured settings & raw edits
                            // If raw was edited by user, use raw text to build; e.g. update root properties from raw
                            bool isRawEdited = TextBox_GameConfigRaw.Text != _originalRawConfig && !string.IsNullOrWhiteSpace(TextBox_GameConfigRaw.Text);
                            // Raw text replaces the file contents only when it differs from the
                            // last loaded text and is not blank; if it fails to parse, the warning
                            // is shown and the file contents read above are used.
                            if (isRawEdited)
                            {
                                try
                                {
                                    root = Newtonsoft.Json.Linq.JObject.Parse(TextBox_GameConfigRaw.Text);
                                }
                                catch (Exception jsonEx)
                                {
                                    AppDialog.Show($"Warning: Raw JSON parse error: {jsonEx.Message}. Retaining existing file structure.", "JSON Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                            }

                            // Update userGroups passwords
                            if (root["userGroups"] is Newtonsoft.Json.Linq.JArray userGroups)
                            {
                                // Passwords from the four text boxes override the ones in the file
                                // or raw text for matching group names; groups with other names
                                // keep their passwords.
                                foreach (var group in userGroups)
                                {
                                    string groupName = group["name"]?.ToString();
                                    if (string.Equals(groupName, "Admin", StringComparison.OrdinalIgnoreCase))
                                        group["password"] = TextBox_AdminPassword.Text.Trim();
                                    else if (string.Equals(groupName, "Friend", StringComparison.OrdinalIgnoreCase))
                                        group["password"] = TextBox_FriendPassword.Text.Trim();
                                    else if (string.Equals(groupName, "Guest", StringComparison.OrdinalIgnoreCase))
                                        group["password"] = TextBox_GuestPassword.Text.Trim();
                                    else if (string.Equals(groupName, "Visitor", StringComparison.OrdinalIgnoreCase))
                                        group["password"] = TextBox_VisitorPassword.Text.Trim();
                                }
                            }

                            // Apply server settings directly into JSON root
                            if (int.TryParse(TextBox_ServerMaxPlayer.Text.Trim(), out int maxPlayers))
                            {
                                // slotCount changes only when max players parses as an integer, so
                                // "16" writes 16 while an empty or non-numeric value leaves it as
                                // it was; the name field is always overwritten.
                                root["slotCount"] = maxPlayers;
                            }
                            root["name"] = TextBox_ServerName.Text.Trim();

                            // Write root back to JSON file
                            string formatted = root.ToString(Newtonsoft.Json.Formatting.Indented);
                            // Rewriting as indented JSON can reformat the file, and the new text
                            // becomes the baseline, so the next save counts as unedited until the
                            // user types again.
                            File.WriteAllText(_gameConfigPath, formatted);

                            // Refresh raw UI text
                            _originalRawConfig = formatted;
                            TextBox_GameConfigRaw.Text = formatted;
                        }
                        else
                        {
                            // Plaintext file - save raw content if modified by user
                            if (TextBox_GameConfigRaw.Text != _originalRawConfig)
                            {
                                // Plain-text files are written verbatim only when edited, and the
                                // baseline then moves to the saved text.
                                File.WriteAllText(_gameConfigPath, TextBox_GameConfigRaw.Text);
                                _originalRawConfig = TextBox_GameConfigRaw.Text;
                            }
                        }
                    }
                    catch (Exception fileEx)
                    {
                        AppDialog.Show($"Warning: Failed to save game config file: {fileEx.Message}", "Config Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                // Update runtime metadata of the server
                var meta = GameManager.GetServerMetadata(int.Parse(_serverId));
                // The running server list's metadata gets the same values, so the changes take
                // effect without reloading from disk; metadata may be null when the server is not
                // in that list.
                if (meta != null)
                {
                    meta.AutoRestart = Toggle_AutoRestart.IsChecked == true;
                    meta.AutoStart = Toggle_AutoStart.IsChecked == true;
                    meta.AutoUpdate = Toggle_AutoUpdate.IsChecked == true;
                    meta.UpdateOnStart = Toggle_UpdateOnStart.IsChecked == true;
                    meta.BackupOnStart = Toggle_BackupOnStart.IsChecked == true;
                    meta.DiscordAlert = Toggle_DiscordAlert.IsChecked == true;
                    meta.DiscordWebhook = TextBox_DiscordWebhook.Text.Trim();
                    meta.DiscordMessage = TextBox_DiscordMessage.Text.Trim();
                    meta.EmbedConsole = Toggle_EmbedConsole.IsChecked == true;
                    meta.AutoScroll = Toggle_AutoScroll.IsChecked == true;
                    meta.CPUPriority = newPriorityStr;
                }

                // Apply global refresh
                _ = GameManager.LoadServers();

                // LoadServers was started without being awaited, so this dialog and the navigation
                // can happen before the reload finishes.
                AppDialog.Show("Server settings saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                var dw = Application.Current.Windows.OfType<DashboardWindow>().FirstOrDefault();
                dw?.GetNavigation()?.Navigate(typeof(DashboardPage));
            }
            catch (Exception ex)
            {
                AppDialog.Show("Error saving server settings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Button_ServerFiles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the same server files directory that the game config search and the files
                // backup use.
                string serverPath = ServerPath.GetServersServerFiles(_serverId);
                if (Directory.Exists(serverPath))
                {
                    // Opens the directory in Windows Explorer as a separate process; the page does
                    // not wait for it.
                    Process.Start("explorer.exe", serverPath);
                }
                else
                {
                    AppDialog.Show("Server directory does not exist yet. Please install the server first.", "Directory Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                AppDialog.Show("Error opening server directory: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// async void because it is an event handler; the try/catch reports exceptions from the
        /// awaited work, which would otherwise go unobserved.
        /// </summary>
        private async void Button_ValidateFiles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var meta = GameManager.GetServerMetadata(int.Parse(_serverId));
                // Validation is refused unless the server is Stopped; an unknown server (null
                // metadata) is allowed through.
                if (meta != null && meta.ServerStatus != ServerStatus.Stopped)
                {
                    AppDialog.Show("Please stop the server before validating and updating files.", "Server Running", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var answer = AppDialog.Show("This will run SteamCMD validation and repair on the server directory. Missing or corrupted game files will be re-downloaded.\n\nDo you want to proceed?", "Validate & Repair Server Files", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (answer != MessageBoxResult.Yes)
                    return;

                // The button is disabled so it cannot be clicked again while validating; the
                // finally block restores it on every path, including the early return when the
                // game module is missing.
                Button_ValidateFiles.IsEnabled = false;
                Button_ValidateFiles.Content = "Validating...";

                // Create GameServer instance
                var config = new ServerConfig(_serverId);
                // The game module is resolved from the game name through the plugin list and typed
                // dynamic, so Update is bound at runtime; a null result means no module matched.
                dynamic gameServer = GameServer.Data.Class.Get(config.ServerGame, config, GameManager.PluginsList);
                if (gameServer == null)
                {
                    AppDialog.Show($"Game module for '{config.ServerGame}' could not be loaded.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Update the server with validation and wait for it to finish; a failure reaches
                // the error dialog below.
                await Task.Run(async () =>
                {
                    // Update may return a process, and if it does the task waits for that process
                    // to exit, so the completion dialog appears only after it ends.
                    var updateProcess = await gameServer.Update(true, null);
                    if (updateProcess != null)
                    {
                        await updateProcess.WaitForExitAsync();
                    }
                });

                AppDialog.Show("Validation & repair process completed!", "Validation Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppDialog.Show("Error validating server files: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Button_ValidateFiles.IsEnabled = true;
                Button_ValidateFiles.Content = "Validate & Repair";
            }
        }

        private void Button_ServerBackup_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's context menu on an ordinary click, set below the button; WPF
            // menus otherwise open only on right-click, and PlacementTarget anchors the Bottom
            // placement to this button.
            if (sender is System.Windows.Controls.Button button && button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        private async void Menu_BackupFiles_Click(object sender, RoutedEventArgs e)
        {
            string sourcePath = ServerPath.GetServersServerFiles(_serverId);
            // A missing or empty server files directory stops the backup before a zip is created.
            if (!Directory.Exists(sourcePath) || !Directory.EnumerateFileSystemEntries(sourcePath).Any())
            {
                AppDialog.Show("Server files directory is empty or does not exist yet.", "Backup Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string backupsDir = ServerPath.GetBackups(_serverId);
            // The timestamp is to the millisecond, so two backups within one second get their
            // own file names.
            string zipPath = Path.Combine(backupsDir, $"Backup-Files-Server-{_serverId}-{DateTime.Now:yyyyMMddHHmmssfff}.zip");

            try
            {
                // The dialog is modal, so compression starts only after the user closes it.
                AppDialog.Show("Starting backup of server files. This might take a few moments. We will notify you when it is complete.", "Backup Started", MessageBoxButton.OK, MessageBoxImage.Information);

                await Task.Run(() => {
                    // CreateFromDirectory runs on a pool thread so the UI stays responsive while a
                    // large server directory is compressed.
                    System.IO.Compression.ZipFile.CreateFromDirectory(sourcePath, zipPath);
                });

                AppDialog.Show($"Server files backup created successfully:\n{zipPath}", "Backup Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppDialog.Show($"Failed to backup server files: {ex.Message}", "Backup Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Menu_BackupConfig_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as the files backup but on the configs directory, with the
            // "Backup-Config-" prefix that restore uses to pick its target.
            string sourcePath = ServerPath.GetServersConfigs(_serverId);
            if (!Directory.Exists(sourcePath) || !Directory.EnumerateFileSystemEntries(sourcePath).Any())
            {
                AppDialog.Show("Server configs directory is empty or does not exist yet.", "Backup Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string backupsDir = ServerPath.GetBackups(_serverId);
            // The millisecond timestamp gives each backup its own name, e.g.
            // Backup-Config-Server-3-20240101120000123.zip for a backup made at that moment.
            string zipPath = Path.Combine(backupsDir, $"Backup-Config-Server-{_serverId}-{DateTime.Now:yyyyMMddHHmmssfff}.zip");

            try
            {
                await Task.Run(() => {
                    System.IO.Compression.ZipFile.CreateFromDirectory(sourcePath, zipPath);
                });

                AppDialog.Show($"Server configs backup created successfully:\n{zipPath}", "Backup Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppDialog.Show($"Failed to backup server configs: {ex.Message}", "Backup Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Button_RestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Restore is refused while the server is in any state other than Stopped, since
                // its files would be replaced.
                var meta = GameManager.GetServerMetadata(int.Parse(_serverId));
                if (meta != null && meta.ServerStatus != ServerStatus.Stopped)
                {
                    AppDialog.Show("Please stop the server before restoring a backup.", "Server Running", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string backupsDir = ServerPath.GetBackups(_serverId);
                var ofd = new Microsoft.Win32.OpenFileDialog
                {
                    InitialDirectory = Directory.Exists(backupsDir) ? backupsDir : GameManager.BRAVANIA_PATH,
                    Filter = "TELROVEL-GSM Backup (*.zip)|*.zip|All Files (*.*)|*.*",
                    Title = "Select Backup File to Restore"
                };

                if (ofd.ShowDialog() == true)
                {
                    string selectedFile = ofd.FileName;
                    string fileName = Path.GetFileName(selectedFile);

                    var answer = AppDialog.Show($"Are you sure you want to restore the backup: {fileName}?\n\nThis will overwrite your existing files.", "Confirm Restore", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (answer != MessageBoxResult.Yes)
                        return;

                    string extractPath;
                    // The target comes from the file name: "Backup-Files-Server-3-…zip" restores
                    // into the server files directory, "Backup-Config-…" into configs, and any
                    // other name into the whole server directory.
                    if (fileName.Contains("Backup-Files-"))
                    {
                        extractPath = ServerPath.GetServersServerFiles(_serverId);
                    }
                    else if (fileName.Contains("Backup-Config-"))
                    {
                        extractPath = ServerPath.GetServersConfigs(_serverId);
                    }
                    else
                    {
                        extractPath = ServerPath.GetServers(_serverId);
                    }

                    // Shown before extraction starts; the modal dialog must be closed before the
                    // work begins.
                    AppDialog.Show("Restoring backup. The application may become unresponsive momentarily.", "Restore In Progress", MessageBoxButton.OK, MessageBoxImage.Information);

                    // The worker thread records its outcome in these locals, so the result dialog
                    // is shown on the UI thread after the await.
                    bool success = false;
                    string error = string.Empty;

                    await Task.Run(() =>
                    {
                        try
                        {
                            if (Directory.Exists(extractPath))
                            {
                                // The target is deleted and recreated empty before extracting, so
                                // files missing from the zip do not survive and ExtractToDirectory
                                // finds no existing files to collide with.
                                Directory.Delete(extractPath, true);
                            }
                            Directory.CreateDirectory(extractPath);
                            
                            System.IO.Compression.ZipFile.ExtractToDirectory(selectedFile, extractPath);
                            success = true;
                        }
                        catch (Exception ex)
                        {
                            error = ex.Message;
                        }
                    });

                    if (success)
                    {
                        AppDialog.Show("Backup restored successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        AppDialog.Show($"Failed to restore backup: {error}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                AppDialog.Show($"Error during restore: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Button_RemoveServer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Parsing first means a non-numeric ID fails before anything is changed.
                int id = int.Parse(_serverId);
                var meta = GameManager.GetServerMetadata(id);
                if (meta != null && meta.ServerStatus != ServerStatus.Stopped)
                {
                    AppDialog.Show("Please stop the server before removing it.", "Server Running", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Removal is refused unless the server is Stopped; after the confirmation it runs
                // without further prompts.
                var answer = AppDialog.Show($"Are you sure you want to permanently remove server (ID: {_serverId})?\n\nThis will delete all server files, configurations, and remove firewall rules.", "Confirm Remove Server", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (answer != MessageBoxResult.Yes)
                    return;

                // Set deleting status in cache and runtime memory
                if (meta != null)
                {
                    // Marking the server as Deleting in both the metadata and the displayed list
                    // shows its state while removal runs.
                    meta.ServerStatus = ServerStatus.Deleting;
                }

                var st = GameManager.Servers.FirstOrDefault(s => s.ID == _serverId);
                if (st != null)
                {
                    st.Status = "Deleting";
                }

                // Remove firewall rules
                var windowsFirewall = new WindowsFirewall(null, ServerPath.GetServers(_serverId));
                // Firewall rules are removed before the files are deleted, using the server
                // directory path.
                windowsFirewall.RemoveRuleEx();

                string serverPath = ServerPath.GetServers(_serverId);

                // Attempt to close any running processes of this service
                await Task.Run(() =>
                {
                    // Kills processes whose executable lies inside the server folder; the trailing
                    // backslash keeps a folder like "…\1" from matching processes under "…\10".
                    // Processes whose MainModule cannot be read throw and count as non-matching.
                    foreach (var p in Process.GetProcesses().Where(process => {
                        try { return process.MainModule.FileName.Contains(serverPath + "\\"); } catch { return false; }
                    }).ToList())
                    {
                        try { p.Kill(); } catch { }
                    }
                });

                // The one-second pause gives killed processes time to exit and release file
                // handles before the folders are deleted.
                await Task.Delay(1000);

                bool success = false;
                string error = string.Empty;

                await Task.Run(() =>
                {
                    try
                    {
                        if (Directory.Exists(serverPath))
                        {
                            Directory.Delete(serverPath, true);
                        }
                        
                        // Also attempt deleting the backups folder
                        string backupPath = ServerPath.GetBackups(_serverId);
                        // Backups are deleted along with the server, then the cached PID entry;
                        // success is set only if every step completes.
                        if (Directory.Exists(backupPath))
                        {
                            Directory.Delete(backupPath, true);
                        }

                        ServerCache.DeletePID(_serverId);
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                    }
                });

                // Restore status back to Stopped
                if (meta != null)
                {
                    // Status returns to Stopped whether or not deletion succeeded, so a failed
                    // removal leaves the server usable.
                    meta.ServerStatus = ServerStatus.Stopped;
                }

                if (success)
                {
                    AppDialog.Show("Server removed successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Here LoadServers is awaited, so the list no longer holds the removed server
                    // before navigating back to the dashboard.
                    await GameManager.LoadServers();
                    var dw = Application.Current.Windows.OfType<DashboardWindow>().FirstOrDefault();
                    dw?.GetNavigation()?.Navigate(typeof(DashboardPage));
                }
                else
                {
                    AppDialog.Show($"Failed to fully remove server folder: {error}\n\nSome files might be locked. Please check if any files are open and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // The list is reloaded on failure too, so it reflects whatever is left on
                    // disk.
                    await GameManager.LoadServers();
                }
            }
            catch (Exception ex)
            {
                AppDialog.Show($"Error removing server: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Button_Back_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Goes back through the page's own navigation history when there is one; otherwise
                // it asks the first open DashboardWindow to show DashboardPage.
                if (NavigationService != null && NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
                else
                {
                    var dw = Application.Current.Windows.OfType<DashboardWindow>().FirstOrDefault();
                    dw?.GetNavigation()?.Navigate(typeof(DashboardPage));
                }
            }
            catch (Exception ex)
            {
                AppDialog.Show("Navigation Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
