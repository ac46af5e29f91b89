/*
 * Code-behind for a WPF page that edits Discord bot profiles through DiscordBot.Configs and
 * per-server channel mappings through Functions.ServerConfig. The selected profile id in
 * _currentBotId drives every read and write. PopulateBotProfiles fills the profile list,
 * LoadConfigs copies that profile's values into the controls, and LoadServerChannels rebuilds the
 * bound channel list for the selected server. Adding or deleting channel rows only changes the
 * in-memory list until Save persists everything and replaces or stops the profile's bot in
 * GameManager.DiscordBots. Creating, renaming and deleting a profile each end by reselecting a
 * profile and reloading the fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EltaVo.DiscordBot;
using Discord.WebSocket;
using Discord;

namespace EltaVo
{
    public partial class DiscordPage : Page
    {
        /// <summary>
        /// One row of the channel list. Each setter raises PropertyChanged so bound controls
        /// refresh when a value is set. Key is the settings key without the profile suffix, and
        /// ChannelId is the value stored under that key plus the suffix.
        /// </summary>
        public class ChannelAssignment : INotifyPropertyChanged
        {
            private string _displayName;
            public string DisplayName
            {
                get => _displayName;
                set { _displayName = value; OnPropertyChanged(nameof(DisplayName)); }
            }

            private string _description;
            public string Description
            {
                get => _description;
                set { _description = value; OnPropertyChanged(nameof(Description)); }
            }

            private string _channelId;
            public string ChannelId
            {
                get => _channelId;
                set { _channelId = value; OnPropertyChanged(nameof(ChannelId)); }
            }

            private string _key;
            public string Key
            {
                get => _key;
                set { _key = value; OnPropertyChanged(nameof(Key)); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// While true, ComboBox_Bots_SelectionChanged skips LoadConfigs and
        /// ComboBox_Servers_SelectionChanged skips LoadServerChannels, because the constructor sets
        /// combo box selections before calling those loaders itself.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// The "default" profile is special in two ways: it cannot be deleted, and its server
        /// setting keys carry no suffix.
        /// </summary>
        private string _currentBotId = "default";
        private ObservableCollection<ChannelAssignment> _channels = new ObservableCollection<ChannelAssignment>();

        public DiscordPage()
        {
            InitializeComponent();
            // Bound before loading, so the Clear and Add calls in LoadServerChannels appear in the
            // control directly.
            ItemsControl_Channels.ItemsSource = _channels;
            PopulateBotProfiles();
            LoadConfigs();
            _isInitializing = false;
        }

        /// <summary>
        /// Falls back to "default" when the current id is not among the stored profiles, as happens
        /// after a delete. Once initialization is over, changing SelectedItem also runs LoadConfigs
        /// through ComboBox_Bots_SelectionChanged. Any exception is swallowed and leaves the combo
        /// box as it was.
        /// </summary>
        private void PopulateBotProfiles()
        {
            try
            {
                var botIds = DiscordBot.Configs.GetBotIds();
                ComboBox_Bots.ItemsSource = botIds;
                if (botIds.Contains(_currentBotId))
                {
                    ComboBox_Bots.SelectedItem = _currentBotId;
                }
                else
                {
                    _currentBotId = "default";
                    ComboBox_Bots.SelectedItem = "default";
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads each value for _currentBotId into its control. Because one try block covers all
        /// the steps, an exception stops the rest of the loading silently, and the controls after
        /// the failing one keep their old values.
        /// </summary>
        private void LoadConfigs()
        {
            try
            {
                Box_BotToken.Text = DiscordBot.Configs.GetBotToken(_currentBotId);
                Box_BotPrefix.Text = DiscordBot.Configs.GetBotPrefix(_currentBotId);
                Toggle_BotEnabled.IsChecked = DiscordBot.Configs.IsBotEnabled(_currentBotId);
                Box_DashboardChannel.Text = DiscordBot.Configs.GetDashboardChannel(_currentBotId);
                Box_RefreshRate.Text = DiscordBot.Configs.GetDashboardRefreshRate(_currentBotId).ToString();

                // Load admin IDs
                var adminIds = DiscordBot.Configs.GetBotAdminIds(_currentBotId);
                // Joined with ", ", which Save splits again on commas and spaces, so the list
                // survives a load and save round trip.
                Box_AdminIDs.Text = string.Join(", ", adminIds);

                // Disable deleting of the 'default' profile
                Button_DeleteBot.IsEnabled = !_currentBotId.Equals("default", StringComparison.OrdinalIgnoreCase);

                // Load Servers
                ComboBox_Servers.ItemsSource = GameManager.Servers;
                ComboBox_Servers.DisplayMemberPath = "Name";
                ComboBox_Servers.SelectedValuePath = "ID";

                // The first server is chosen only when nothing is selected, so switching profiles
                // keeps the current server. LoadServerChannels is called directly because the
                // selection handler is suppressed during initialization and may not fire when the
                // index is unchanged.
                if (GameManager.Servers.Count > 0)
                {
                    if (ComboBox_Servers.SelectedIndex == -1)
                    {
                        ComboBox_Servers.SelectedIndex = 0;
                    }
                    LoadServerChannels();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reloads rows for the newly chosen server and discards any unsaved row edits made for the
        /// previous one.
        /// </summary>
        private void ComboBox_Servers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitializing)
            {
                LoadServerChannels();
            }
        }

        /// <summary>
        /// Rebuilds the rows from server settings. The comma list of keys is stored under
        /// "discordchannels" plus a suffix, and each key's channel id is stored under the key plus
        /// the same suffix. For example, profile "alerts" reads "discordchatchannel_alerts", while
        /// "default" reads "discordchatchannel". If the selected value is not a string, the list
        /// stays empty.
        /// </summary>
        private void LoadServerChannels()
        {
            try
            {
                _channels.Clear();
                var selectedServerId = ComboBox_Servers.SelectedValue as string;
                if (selectedServerId != null)
                {
                    var keySuffix = _currentBotId.Equals("default", StringComparison.OrdinalIgnoreCase) ? "" : "_" + _currentBotId;
                    var channelsStr = Functions.ServerConfig.GetSetting(selectedServerId, "discordchannels" + keySuffix);
                    
                    List<string> keys;
                    if (!string.IsNullOrWhiteSpace(channelsStr))
                    {
                        // Each piece is trimmed but empty pieces are kept, so "a,,b" yields three
                        // keys, the middle one empty.
                        keys = channelsStr.Split(',').Select(k => k.Trim()).ToList();
                    }
                    else
                    {
                        // With no stored list, the two built-in mappings are shown so a fresh
                        // server still offers chat sync and alerts.
                        keys = new List<string> { "discordchatchannel", "discordalertchannel" };
                    }

                    foreach (var key in keys)
                    {
                        var channelId = Functions.ServerConfig.GetSetting(selectedServerId, key + keySuffix);
                        string displayName = key;
                        string description = "Custom channel mapping assignment.";

                        // Only the two built-in keys get fixed labels; every other key is shown
                        // under its raw key name.
                        if (key == "discordchatchannel")
                        {
                            displayName = "Global Chat Sync";
                            description = "Synchronizes in-game chat with a Discord channel.";
                        }
                        else if (key == "discordalertchannel")
                        {
                            displayName = "Server Alerts";
                            description = "Sends notifications for Start, Stop, and Restart events.";
                        }

                        _channels.Add(new ChannelAssignment
                        {
                            Key = key,
                            DisplayName = displayName,
                            Description = description,
                            ChannelId = channelId
                        });
                    }
                }
            }
            catch (Exception) { }
        }

        private void Button_AddChannel_Click(object sender, RoutedEventArgs e)
        {
            // The key is built from the first 8 hex characters of a hyphen-free GUID, for example
            // "customchannel_3f2a9c1d". It exists only in memory until Save writes it.
            var newKey = "customchannel_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            _channels.Add(new ChannelAssignment
            {
                Key = newKey,
                DisplayName = "New Custom Assignment",
                Description = "Custom channel mapping assignment.",
                ChannelId = string.Empty
            });
        }

        private void Button_DeleteChannel_Click(object sender, RoutedEventArgs e)
        {
            // The row's template passes its assignment as CommandParameter. Save later rewrites
            // the key list without this row but does not touch the channel id setting stored under
            // its key.
            if (sender is Button btn && btn.CommandParameter is ChannelAssignment assignment)
            {
                _channels.Remove(assignment);
            }
        }

        /// <summary>
        /// The profile id is updated even during initialization, but the fields are reloaded only
        /// afterwards.
        /// </summary>
        private void ComboBox_Bots_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboBox_Bots.SelectedItem is string selectedBot)
            {
                _currentBotId = selectedBot;
                if (!_isInitializing)
                {
                    LoadConfigs();
                }
            }
        }

        /// <summary>
        /// Creates a profile. Each character that is invalid in a file name becomes "_", so on
        /// Windows "my/bot" becomes "my_bot". The duplicate check ignores case. The new profile
        /// starts with prefix "!" and is disabled.
        /// </summary>
        private void Button_NewIntegration_Click(object sender, RoutedEventArgs e)
        {
            var input = Functions.AppDialog.Prompt("Enter a unique name for the new bot configuration profile:", "New Bot Profile", "");
            if (string.IsNullOrWhiteSpace(input))
            {
                return;
            }

            var newBotId = string.Join("_", input.Split(Path.GetInvalidFileNameChars())).Trim();
            if (string.IsNullOrWhiteSpace(newBotId))
            {
                Functions.AppDialog.Show("Invalid profile name.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (DiscordBot.Configs.GetBotIds().Contains(newBotId, StringComparer.OrdinalIgnoreCase))
            {
                Functions.AppDialog.Show("A profile with that name already exists.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Initialize default config files
            DiscordBot.Configs.CreateConfigs(newBotId);
            DiscordBot.Configs.SetBotPrefix("!", newBotId);
            DiscordBot.Configs.SetBotEnabled(newBotId, false);

            _currentBotId = newBotId;
            PopulateBotProfiles();
            LoadConfigs(); // reload fields
        }

        /// <summary>
        /// Renames the current profile using the same name cleaning and the same case-insensitive
        /// duplicate check. Entering the current name in a different case returns without doing
        /// anything. Errors from the stop, rename or restart steps are shown in a dialog instead of
        /// escaping the async void handler.
        /// </summary>
        private async void Button_RenameBot_Click(object sender, RoutedEventArgs e)
        {
            var input = Functions.AppDialog.Prompt("Enter a new name for the bot profile '" + _currentBotId + "':", "Rename Bot Profile", _currentBotId);
            if (string.IsNullOrWhiteSpace(input))
            {
                return;
            }

            var safeId = string.Join("_", input.Split(Path.GetInvalidFileNameChars())).Trim();
            if (string.IsNullOrWhiteSpace(safeId))
            {
                Functions.AppDialog.Show("Invalid profile name.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (safeId.Equals(_currentBotId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (DiscordBot.Configs.GetBotIds().Contains(safeId, StringComparer.OrdinalIgnoreCase))
            {
                Functions.AppDialog.Show("A profile with that name already exists.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // 1. Stop existing instance if running
                DiscordBot.Bot oldBot = null;
                // The running bot is stopped and removed before its configs are renamed, so no
                // instance is left running under the old id.
                if (GameManager.DiscordBots.TryGetValue(_currentBotId, out DiscordBot.Bot bot))
                {
                    await bot.Stop();
                    GameManager.DiscordBots.Remove(_currentBotId);
                    oldBot = bot;
                }

                // 2. Rename configurations
                DiscordBot.Configs.RenameBotConfig(_currentBotId, safeId);

                // 3. Start new instance
                if (oldBot != null)
                {
                    // A new instance is built under the new id only if one was running before. It
                    // is started only if the renamed profile is enabled.
                    var newBot = new DiscordBot.Bot(safeId);
                    GameManager.DiscordBots[safeId] = newBot;
                    
                    if (DiscordBot.Configs.IsBotEnabled(safeId))
                    {
                        newBot.Start();
                    }
                }

                // 4. Update UI
                _currentBotId = safeId;
                PopulateBotProfiles();
                LoadConfigs();

                Functions.AppDialog.Show("Profile renamed successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Functions.AppDialog.Show("Error renaming profile: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the current profile. "default" is refused here as well as by the disabled
        /// button. A running bot is stopped and removed before its config is deleted, and then the
        /// page falls back to "default".
        /// </summary>
        private async void Button_DeleteBot_Click(object sender, RoutedEventArgs e)
        {
            if (_currentBotId.Equals("default", StringComparison.OrdinalIgnoreCase))
            {
                Functions.AppDialog.Show("The default profile cannot be deleted.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = Functions.AppDialog.Show("Are you sure you want to delete the Discord bot profile '" + _currentBotId + "'?", "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Stop if running
                if (GameManager.DiscordBots.TryGetValue(_currentBotId, out DiscordBot.Bot bot))
                {
                    await bot.Stop();
                    GameManager.DiscordBots.Remove(_currentBotId);
                }

                DiscordBot.Configs.DeleteBotConfig(_currentBotId);
                _currentBotId = "default";
                PopulateBotProfiles();
                LoadConfigs();
            }
            catch (Exception ex)
            {
                Functions.AppDialog.Show("Error deleting profile: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves the controls for _currentBotId, then the channel rows for the selected server
        /// only, then applies the enabled state to the running bot. A failure at any step shows an
        /// error, and the steps already written stay written.
        /// </summary>
        private async void Button_SaveDiscord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DiscordBot.Configs.SetBotToken(Box_BotToken.Text.Trim(), _currentBotId);
                DiscordBot.Configs.SetBotPrefix(Box_BotPrefix.Text.Trim(), _currentBotId);
                DiscordBot.Configs.SetDashboardChannel(Box_DashboardChannel.Text.Trim(), _currentBotId);
                
                // The refresh rate is written only for a positive integer. Input such as "0" or
                // "abc" is ignored, and the stored value stays as it was.
                if (int.TryParse(Box_RefreshRate.Text.Trim(), out int refreshRate) && refreshRate > 0)
                {
                    DiscordBot.Configs.SetDashboardRefreshRate(refreshRate, _currentBotId);
                }

                // Save admin IDs
                var rawAdminIds = Box_AdminIDs.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Splitting on commas, semicolons and spaces with empty entries removed turns "1,
                // 2;3" into 1, 2 and 3. Each id is paired with "0" as its second value.
                var adminList = rawAdminIds.Select(id => (id.Trim(), "0")).ToList();
                DiscordBot.Configs.SetBotAdminList(adminList, _currentBotId);

                // Save Channel assignments for selected server
                var selectedServerId = ComboBox_Servers.SelectedValue as string;
                if (selectedServerId != null)
                {
                    var keySuffix = _currentBotId.Equals("default", StringComparison.OrdinalIgnoreCase) ? "" : "_" + _currentBotId;
                    var keys = _channels.Select(c => c.Key).ToList();
                    
                    // The key list is written first so that a later load finds every key whose
                    // channel id is written below.
                    Functions.ServerConfig.SetSetting(selectedServerId, "discordchannels" + keySuffix, string.Join(",", keys));
                    
                    foreach (var assignment in _channels)
                    {
                        Functions.ServerConfig.SetSetting(selectedServerId, assignment.Key + keySuffix, assignment.ChannelId.Trim());
                    }
                }

                // Save enabled state and restart bot
                var isEnabled = Toggle_BotEnabled.IsChecked ?? false;
                DiscordBot.Configs.IsBotEnabled(_currentBotId);
                DiscordBot.Configs.SetBotEnabled(_currentBotId, isEnabled);

                // When enabled, any running instance is stopped and its dictionary entry is
                // replaced by a fresh Bot that is started. When disabled, the instance is stopped
                // but stays in the dictionary.
                if (isEnabled)
                {
                    // Stop existing instance if running, then start a fresh one
                    if (GameManager.DiscordBots.TryGetValue(_currentBotId, out DiscordBot.Bot bot))
                    {
                        await bot.Stop();
                    }

                    var newBot = new DiscordBot.Bot(_currentBotId);
                    GameManager.DiscordBots[_currentBotId] = newBot;
                    newBot.Start();
                }
                else
                {
                    // Stop existing instance if running
                    if (GameManager.DiscordBots.TryGetValue(_currentBotId, out DiscordBot.Bot runningBot))
                    {
                        await runningBot.Stop();
                    }
                }

                Functions.AppDialog.Show("Discord configurations saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Functions.AppDialog.Show("Error saving Discord configs: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the token typed in the box, not the saved token, by connecting a separate client.
        /// The button is disabled while the check runs so tests cannot overlap.
        /// </summary>
        private async void Button_TestDiscord_Click(object sender, RoutedEventArgs e)
        {
            var token = Box_BotToken.Text.Trim();
            if (string.IsNullOrEmpty(token))
            {
                Functions.AppDialog.Show("Please enter a Discord Bot Token before testing.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Button_TestDiscord.IsEnabled = false;
            Button_TestDiscord.Content = "Testing...";

            try
            {
                var success = false;
                // The check runs on a worker thread. success is written inside the task and read
                // only after the await completes.
                await Task.Run(async () =>
                {
                    var client = new DiscordSocketClient();
                    try
                    {
                        await client.LoginAsync(TokenType.Bot, token);
                        await client.StartAsync();

                        // Polls 50 times at 100 ms intervals, so the wait is at most about 5
                        // seconds before the test counts as failed.
                        for (int i = 0; i < 50; i++)
                        {
                            if (client.ConnectionState == ConnectionState.Connected)
                            {
                                success = true;
                                break;
                            }
                            await Task.Delay(100);
                        }

                        await client.LogoutAsync();
                        await client.StopAsync();
                    }
                    catch
                    {
                        // Any login, start or logout failure counts as a failed test.
                        success = false;
                    }
                    finally
                    {
                        client.Dispose();
                    }
                });

                if (success)
                {
                    // After a successful test, Start is called on the instance already registered
                    // for this profile, but only when the enabled toggle is checked.
                    if (Toggle_BotEnabled.IsChecked ?? false)
                    {
                        if (GameManager.DiscordBots.TryGetValue(_currentBotId, out DiscordBot.Bot bot))
                        {
                            bot.Start();
                        }
                    }
                    Functions.AppDialog.Show("Discord Bot Connection Test Successful!\n\nThe token is valid and can connect to Discord servers.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    Functions.AppDialog.Show("Discord Bot Connection Test Failed.\n\nPlease verify your Bot Token and check your network connection.", "Connection Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                Functions.AppDialog.Show("Test Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restores the button whether the test passed, failed or threw.
                Button_TestDiscord.IsEnabled = true;
                Button_TestDiscord.Content = "Test Connection";
            }
        }
    }
}
