/*
 * Editing page for the local API key, LAN exposure, cloud sync, third-party integration
 * credentials and a list of outgoing webhooks. The constructor fills the controls from AppConfig
 * and the webhook list from WebhookManager. Most edits stay in the controls until Save writes them
 * back, but regenerating the API key, toggling LAN access and toggling cloud sync write to
 * AppConfig at once. One observable webhook collection is reloaded from WebhookManager after each
 * add or delete and handed back to it on save. Cloud sync is started, restarted or stopped through
 * the shared CloudUplinkClient instance, and the remaining buttons copy connection snippets to the
 * clipboard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EltaVo.Functions;
using EltaVo.Daemon;

namespace EltaVo
{
    public partial class APIPage : Page
    {
        /// <summary>
        /// Single collection instance kept for the page's lifetime; it is cleared and refilled
        /// rather than replaced, so the bound ItemsControl keeps the same source object.
        /// </summary>
        private ObservableCollection<WebhookItem> _webhooks = new ObservableCollection<WebhookItem>();

        public APIPage()
        {
            InitializeComponent();
            // Loading must follow InitializeComponent because it writes straight into the named
            // XAML controls.
            LoadAPISettings();
        }

        /// <summary>
        /// Copies stored settings into the controls in a fixed order. Any exception skips every
        /// later step without a message, so a failure while reading the cloud values would also
        /// leave the integration fields and the webhook list empty.
        /// </summary>
        private void LoadAPISettings()
        {
            try
            {
                TextBox_WebApiKey.Text = AppConfig.WebApiKey;
                Toggle_LanAccess.IsChecked = AppConfig.ApiLanAccess;

                // The text box shows a status description, not the key itself.
                TextBox_CloudAgentKey.Text = DescribeCloudCredential();
                Toggle_CloudSync.IsChecked = AppConfig.CloudSyncEnabled;
                // Called here and again after Save, so the badge always reflects the stored agent
                // key rather than anything typed on this page.
                UpdateCloudLicenseBadge();

                PasswordBox_SteamWebAPI.Password = AppConfig.SteamWebAPIKey;
                Toggle_SteamWebAPI.IsChecked = AppConfig.SteamWebAPIEnabled;
                PasswordBox_BattleMetrics.Password = AppConfig.BattleMetricsToken;
                Toggle_BattleMetrics.IsChecked = AppConfig.BattleMetricsEnabled;

                RefreshWebhooksList();
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Rebuilds the displayed list from WebhookManager, which is the source of truth after
        /// every add or delete.
        /// </summary>
        private void RefreshWebhooksList()
        {
            _webhooks.Clear();
            foreach (var item in WebhookManager.GetWebhooks())
            {
                _webhooks.Add(item);
            }
            // Reassigning the same instance each time is harmless and also covers the first call,
            // when no source has been set yet.
            WebhooksItemsControl.ItemsSource = _webhooks;
        }

        /// <summary>
        /// Adds a webhook from the two input boxes; the manager is updated immediately, without
        /// waiting for Save.
        /// </summary>
        private void Button_AddWebhook_Click(object sender, RoutedEventArgs e)
        {
            string name = TextBox_NewWebhookName.Text.Trim();
            string url = TextBox_NewWebhookUrl.Text.Trim();

            // Only an empty or whitespace URL is rejected; its format is not checked here.
            if (string.IsNullOrWhiteSpace(url))
            {
                AppDialog.Show("Please enter a valid webhook target URL.", "Missing URL", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A blank name becomes a numbered default from the current count: with two webhooks
            // listed, the new one is named "Webhook #3". Names are not compared with existing
            // ones, so after a deletion the generated name can match one already in the list.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = $"Webhook #{_webhooks.Count + 1}";
            }

            // New entries always start enabled and subscribed to every event.
            WebhookManager.AddWebhook(new WebhookItem
            {
                Name = name,
                Url = url,
                IsEnabled = true,
                Events = "All"
            });

            // The inputs are cleared only after a successful add, so a rejected URL leaves what
            // the user typed in place.
            TextBox_NewWebhookName.Text = string.Empty;
            TextBox_NewWebhookUrl.Text = string.Empty;

            RefreshWebhooksList();
            AppDialog.Show($"Webhook '{name}' added successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Sends a test to the URL typed in the new-webhook box, even if it was never added to the
        /// list.
        /// </summary>
        private async void Button_TestNewWebhook_Click(object sender, RoutedEventArgs e)
        {
            string url = TextBox_NewWebhookUrl.Text.Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                AppDialog.Show("Please enter a target URL to test.", "Missing URL", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The UI thread is released while the request runs. The result is reduced to a yes/no
            // value, so the dialog cannot say why a test failed.
            bool ok = await WebhookManager.TestWebhook(url);
            if (ok)
            {
                AppDialog.Show("Test webhook dispatched successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                AppDialog.Show("Failed to reach webhook endpoint. Verify the URL is valid and accessible.", "Test Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Per-row test button. The row's button carries its webhook URL in CommandParameter, so
        /// the test uses the stored URL, not the input box.
        /// </summary>
        private async void Button_TestItem_Click(object sender, RoutedEventArgs e)
        {
            // If the sender is some other control type or the parameter is not a string, the click
            // does nothing.
            if (sender is Wpf.Ui.Controls.Button btn && btn.CommandParameter is string url)
            {
                bool ok = await WebhookManager.TestWebhook(url);
                if (ok)
                {
                    AppDialog.Show("Test notification dispatched successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    AppDialog.Show("Failed to reach webhook endpoint.", "Test Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Per-row delete. Here CommandParameter is read as the webhook's id, unlike the test
        /// button, which reads a URL.
        /// </summary>
        private void Button_DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Wpf.Ui.Controls.Button btn && btn.CommandParameter is string id)
            {
                // Removal happens at once, with no confirmation, and before Save.
                WebhookManager.RemoveWebhook(id);
                RefreshWebhooksList();
            }
        }

        /// <summary>
        /// Builds the read-only status text shown in the cloud key box.
        /// </summary>
        private static string DescribeCloudCredential()
        {
            // Enrollment is checked before pairing, so a node reporting both shows its node id
            // instead of the legacy message.
            if (AppConfig.IsCloudEnrolled)
            {
                return "Paired: " + AppConfig.CloudNodeId;
            }
            if (AppConfig.IsCloudPaired)
            {
                return "Legacy node key in use (re-pair in Settings)";
            }
            return "Not paired";
        }

        /// <summary>
        /// Picks the tier badge text, colours and help line from the prefix of the stored cloud
        /// agent key.
        /// </summary>
        private void UpdateCloudLicenseBadge()
        {
            // The guard keeps the method from touching the badge controls when the badge text
            // block is null.
            if (TextBlock_CloudTierBadge == null) return;

            // A null key becomes empty, so it matches no prefix and falls through to the free tier
            // below.
            string key = (AppConfig.CloudAgentKey ?? string.Empty).Trim();

            // Checks run from the highest tier down and the first match returns. Prefix
            // comparisons ignore case, so a lower-case key selects the same tier, but the last
            // alternative is an exact, case-sensitive string match.
            if (key.StartsWith("TELROVEL-GSM-MASTER-", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("TELROVEL-MASTER-", StringComparison.OrdinalIgnoreCase) ||
                key == "MASTER_KEY_PLACEHOLDER")
            {
                TextBlock_CloudTierBadge.Text = "CLOUD MASTER (UNLIMITED)";
                TextBlock_CloudTierBadge.Foreground = new SolidColorBrush(Color.FromRgb(168, 85, 247));
                // Each background uses the badge's foreground colour at alpha 51 of 255, about 20%
                // opacity, for a tinted panel behind the text.
                Border_CloudLicenseBadge.Background = new SolidColorBrush(Color.FromArgb(51, 168, 85, 247));
                TextBlock_CloudLicenseHelp.Text = "Master Cloud License active. Unlimited game server instances and complete workspace orchestration unlocked.";
                return;
            }

            if (key.StartsWith("TELROVEL-NC-", StringComparison.OrdinalIgnoreCase))
            {
                TextBlock_CloudTierBadge.Text = "NETWORK CORE (20 SLOTS)";
                TextBlock_CloudTierBadge.Foreground = new SolidColorBrush(Color.FromRgb(0, 229, 255));
                Border_CloudLicenseBadge.Background = new SolidColorBrush(Color.FromArgb(51, 0, 229, 255));
                TextBlock_CloudLicenseHelp.Text = "Network Core License active. Up to 20 concurrent dedicated game server instances and Team RBAC unlocked.";
                return;
            }

            if (key.StartsWith("TELROVEL-SY-", StringComparison.OrdinalIgnoreCase))
            {
                TextBlock_CloudTierBadge.Text = "SYNDICATE (5 SLOTS)";
                TextBlock_CloudTierBadge.Foreground = new SolidColorBrush(Color.FromRgb(232, 160, 32));
                Border_CloudLicenseBadge.Background = new SolidColorBrush(Color.FromArgb(51, 232, 160, 32));
                TextBlock_CloudLicenseHelp.Text = "Syndicate License active. Up to 5 concurrent dedicated game server instances authorized.";
                return;
            }

            if (key.StartsWith("TELROVEL-OP-", StringComparison.OrdinalIgnoreCase))
            {
                TextBlock_CloudTierBadge.Text = "OPERATOR (2 SLOTS)";
                TextBlock_CloudTierBadge.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                Border_CloudLicenseBadge.Background = new SolidColorBrush(Color.FromArgb(51, 16, 185, 129));
                TextBlock_CloudLicenseHelp.Text = "Operator License active. Up to 2 concurrent dedicated game server instances authorized.";
                return;
            }

            if (key.StartsWith("TELROVEL-LN-", StringComparison.OrdinalIgnoreCase))
            {
                TextBlock_CloudTierBadge.Text = "LONE NODE (1 SLOT)";
                TextBlock_CloudTierBadge.Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                Border_CloudLicenseBadge.Background = new SolidColorBrush(Color.FromArgb(51, 59, 130, 246));
                TextBlock_CloudLicenseHelp.Text = "Lone Node Cloud Subscription active. Up to 1 dedicated server slot authorized with cloud telemetry.";
                return;
            }

            // Reached by any key, including an empty one, that matched none of the prefixes above.
            TextBlock_CloudTierBadge.Text = "FREE LONE NODE (1 SLOT)";
            TextBlock_CloudTierBadge.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            Border_CloudLicenseBadge.Background = new SolidColorBrush(Color.FromArgb(51, 245, 158, 11));
            TextBlock_CloudLicenseHelp.Text = "Single Server Free License active. Enter your zenveTix Cloud Subscriber Key from cloud-portal.example to unlock extra server slots, workspace control, and cloud backups.";
        }

        /// <summary>
        /// The typed key is not saved here; the button only explains that pairing uses a one-time
        /// code from the dashboard.
        /// </summary>
        private void Button_SaveCloudKey_Click(object sender, RoutedEventArgs e)
        {
            AppDialog.Show(
                "Nodes are paired with a one-time code, not a typed key.\n\n" +
                "Generate a pairing code in the zenveTix Cloud dashboard, then use Settings > Cloud > Pair Node.",
                "Pair Node",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Shell execute hands the URL to the system's default browser. A failure is reported but
        /// not rethrown.
        /// </summary>
        private void Button_UpgradeSubscription_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://cloud-portal.example/login") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppDialog.Show("Could not open browser: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The new value is written to AppConfig immediately, but the listener is not rebound here;
        /// the message tells the user a restart is required.
        /// </summary>
        private void Toggle_LanAccess_Click(object sender, RoutedEventArgs e)
        {
            bool lan = Toggle_LanAccess.IsChecked == true;
            AppConfig.ApiLanAccess = lan;

            string msg = lan
                ? "LAN access enabled. Restart TELROVEL-GSM to apply.\n\nAnyone on your network holding the API key can " +
                  "control your servers. Binding to all interfaces may also need administrator rights (URL ACL) and a " +
                  "firewall rule for port 8656."
                : "LAN access disabled. Restart TELROVEL-GSM to apply; the API will listen on localhost only.";

            AppDialog.Show(msg, "Local API network access", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Applies the cloud sync toggle immediately, starting or stopping the uplink without
        /// waiting for Save.
        /// </summary>
        private void Toggle_CloudSync_Click(object sender, RoutedEventArgs e)
        {
            bool enabled = Toggle_CloudSync.IsChecked == true;

            // Enabling is refused on an unpaired node. Disabling is always allowed.
            if (enabled && !AppConfig.IsCloudPaired)
            {
                // The toggle is reset so the control does not show an enabled state that was never
                // stored.
                Toggle_CloudSync.IsChecked = false;
                AppDialog.Show("Pair this node with zenveTix Cloud first (Settings > Pair Node).", "Cloud sync", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            AppConfig.CloudSyncEnabled = enabled;
            if (enabled)
            {
                CloudUplinkClient.Instance.Start();
            }
            else
            {
                CloudUplinkClient.Instance.Stop();
            }
        }

        /// <summary>
        /// Writes the page's remaining fields to AppConfig and the webhook list to WebhookManager.
        /// An exception at any step stops the later writes and shows its message, so settings
        /// written before it stay saved.
        /// </summary>
        private void Button_Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Save core settings
                AppConfig.WebApiKey = TextBox_WebApiKey.Text.Trim();
                // Sync is stored as enabled only if the node is also paired, which repeats the
                // toggle's own guard in case pairing changed since the toggle was set.
                AppConfig.CloudSyncEnabled = (Toggle_CloudSync.IsChecked == true) && AppConfig.IsCloudPaired;
                UpdateCloudLicenseBadge();

                // Restart or stop Cloud Uplink client dynamically
                if (AppConfig.CloudSyncEnabled)
                {
                    // Restart rather than Start, so an uplink already running picks up the
                    // just-saved settings.
                    CloudUplinkClient.Instance.Restart();
                }
                else
                {
                    CloudUplinkClient.Instance.Stop();
                }

                // Save other integrations
                AppConfig.SteamWebAPIKey = PasswordBox_SteamWebAPI.Password;
                // Unlike the web API key, the password-box values are stored untrimmed, exactly as
                // typed.
                AppConfig.SteamWebAPIEnabled = Toggle_SteamWebAPI.IsChecked == true;
                AppConfig.BattleMetricsToken = PasswordBox_BattleMetrics.Password;
                AppConfig.BattleMetricsEnabled = Toggle_BattleMetrics.IsChecked == true;

                // Save dynamic webhooks list
                WebhookManager.SaveWebhooks(_webhooks);

                AppDialog.Show("Integrations and API Configuration saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppDialog.Show("Error saving API Configuration: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces the local API key and stores it at once, without waiting for Save.
        /// </summary>
        private void Button_RegenerateApiKey_Click(object sender, RoutedEventArgs e)
        {
            // Format "N" gives 32 hex digits with no hyphens, so each key is "gsm_" plus 32
            // characters, 36 in total.
            string newKey = "gsm_" + Guid.NewGuid().ToString("N");
            TextBox_WebApiKey.Text = newKey;
            AppConfig.WebApiKey = newKey;
            AppDialog.Show("New API Key generated and saved!", "API Key", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Builds an MCP client configuration that points at the local /mcp endpoint and sends the
        /// API key in an X-Api-Key header.
        /// </summary>
        private void Button_CopyMcpConfig_Click(object sender, RoutedEventArgs e)
        {
            // The key is taken from the text box, so an edited but unsaved key is copied even
            // though the running API may still expect the stored one.
            string apiKey = TextBox_WebApiKey.Text.Trim();
            string config = "{\n" +
                            "  \"mcpServers\": {\n" +
                            "    \"telrovel-gsm\": {\n" +
                            "      \"url\": \"http://127.0.0.1:8656/mcp\",\n" +
                            "      \"headers\": {\n" +
                            "        \"X-Api-Key\": \"" + apiKey + "\"\n" +
                            "      }\n" +
                            "    }\n" +
                            "  }\n" +
                            "}";

            // Clipboard access can throw when another process holds the clipboard, so the error is
            // shown instead of being allowed to escape the handler.
            try
            {
                Clipboard.SetText(config);
                AppDialog.Show("MCP configuration copied to clipboard! Paste this directly into Claude Desktop or Cursor's MCP configuration file.", "MCP Config Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppDialog.Show("Could not copy to clipboard: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the fixed loopback OpenAPI address. Because it is hard-coded, it does not follow
        /// the LAN setting or any other host.
        /// </summary>
        private void Button_CopySwaggerUrl_Click(object sender, RoutedEventArgs e)
        {
            string url = "http://127.0.0.1:8656/swagger.json";
            try
            {
                Clipboard.SetText(url);
                AppDialog.Show("OpenAPI / Swagger URL copied to clipboard!\n\nURL: http://127.0.0.1:8656/swagger.json\n\nUse this to import actions in Open-WebUI, Flowise, or browse docs at http://127.0.0.1:8656/docs", "Swagger URL Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppDialog.Show("Could not copy to clipboard: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies a fixed plain-text command summary. It is static text and is not generated from
        /// the commands the tool actually supports.
        /// </summary>
        private void Button_CopyCliGuide_Click(object sender, RoutedEventArgs e)
        {
            string guide = "# TELROVEL-GSM CLI Guide\n" +
                           "The 'gsm' CLI tool is registered in your PATH for all terminal tools, AI bots, and custom scripts:\n\n" +
                           "  gsm list             - List all servers & status\n" +
                           "  gsm start <id>       - Start server by ID\n" +
                           "  gsm stop <id>        - Gracefully stop server\n" +
                           "  gsm restart <id>     - Restart server\n" +
                           "  gsm logs <id>        - View console logs\n" +
                           "  gsm players <id>     - View connected players\n";

            // Same clipboard error handling as the other copy buttons.
            try
            {
                Clipboard.SetText(guide);
                AppDialog.Show("CLI Guide copied to clipboard!", "CLI Reference Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppDialog.Show("Could not copy to clipboard: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
