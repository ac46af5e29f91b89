/*
 * Shows and saves the program-wide settings kept in AppConfig, and runs the pairing, local-user
 * and master-node backup actions. The constructor fills the controls from AppConfig, and Save
 * writes them back. Save also hands the Steam account to SteamCMD, restarts the cloud uplink when
 * its URL or name changed while sync is on, and reapplies the theme and backdrop. Pairing enrolls
 * with the hub using the typed code, stores the returned node credential and restarts the uplink.
 * Export and restore each ask for a file and a passphrase and run the backup service on a worker
 * thread; after a successful restore the controls are reloaded from AppConfig.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Wpf.Ui.Appearance;
using EltaVo.Daemon;
using EltaVo.Functions;
using EltaVo.Installer;
using EltaVo.Views;

namespace EltaVo
{
    /// <summary>
    /// Program-wide settings that have no other screen: appearance, the Steam account SteamCMD logs in with,
    /// cloud pairing and the master node.
    /// </summary>
    public partial class SettingsPage : Page
    {
        /// <summary>
        /// Shared by the export and restore dialogs, so both list backups by the same extension and
        /// offer an all-files fallback.
        /// </summary>
        private const string BackupFilter = "TELROVEL-GSM Master Node Backup (*.56kbackup)|*.56kbackup|All files (*.*)|*.*";

        private static string AppVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";

        public SettingsPage()
        {
            InitializeComponent();
            // LoadSettings is called again after a restore, so it must read everything from
            // AppConfig and overwrite every control it fills.
            LoadSettings();
        }

        private void LoadSettings()
        {
            Toggle_DarkTheme.IsChecked = AppConfig.DarkTheme;
            Toggle_Transparency.IsChecked = AppConfig.Transparency;
            Toggle_MinimizeToTray.IsChecked = AppConfig.MinimizeToTray;

            TextBox_SteamUser.Text = AppConfig.SteamUser;
            // The status line reads the saved AppConfig value, not the text box, so it only
            // changes after a save.
            ShowSteamUser();

            TextBox_CloudHubUrl.Text = AppConfig.CloudHubUrl;
            TextBox_CloudNodeName.Text = AppConfig.CloudNodeName;
            ShowPairingState();

            Toggle_MasterNode.IsChecked = AppConfig.MasterNodeEnabled;
        }

        private void ShowSteamUser()
        {
            string user = AppConfig.SteamUser;
            // A null, empty or whitespace user name reports an anonymous SteamCMD login.
            TextBlock_SteamUser.Text = string.IsNullOrWhiteSpace(user)
                ? "SteamCMD logs in anonymously."
                : $"SteamCMD logs in as '{user}'.";
        }

        private void ShowPairingState()
        {
            // Enrollment is checked first, so a node that has a paired node id never shows the
            // legacy-key hint; with neither flag set the text is "Not paired."
            TextBlock_PairingState.Text = AppConfig.IsCloudEnrolled
                ? "Paired: node " + AppConfig.CloudNodeId
                : AppConfig.IsCloudPaired ? "Legacy node key in use: pair again with a code." : "Not paired.";
        }

        private void Button_Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both unchecked and indeterminate (null) count as false because of the == true
                // test.
                bool dark = Toggle_DarkTheme.IsChecked == true;
                bool transparency = Toggle_Transparency.IsChecked == true;
                AppConfig.DarkTheme = dark;
                AppConfig.Transparency = transparency;
                AppConfig.MinimizeToTray = Toggle_MinimizeToTray.IsChecked == true;

                // A blank password keeps the saved one for the same user; a new user drops the old password.
                string user = TextBox_SteamUser.Text.Trim();
                string pass = PasswordBox_SteamPassword.Password;
                // The user name is trimmed before it is compared, so " bob " against a saved "bob"
                // is no change and a blank password skips the call; clearing the user box is a
                // change, which stores an empty user and leads to the anonymous-login text.
                if (pass.Length > 0 || user != AppConfig.SteamUser)
                {
                    SteamCMD.SetSteamUsernamePassword(user, pass);
                }
                // Cleared after every save, so a later save with the same user and a blank box
                // keeps the stored password instead of sending it again.
                PasswordBox_SteamPassword.Password = "";
                ShowSteamUser();

                string hubUrl = TextBox_CloudHubUrl.Text.Trim(), nodeName = TextBox_CloudNodeName.Text.Trim();
                // The change is measured before the two assignments below; measured after them it
                // would always be false.
                bool uplinkChanged = hubUrl != AppConfig.CloudHubUrl || nodeName != AppConfig.CloudNodeName;
                AppConfig.CloudHubUrl = hubUrl;
                AppConfig.CloudNodeName = nodeName;
                // A running uplink keeps the URL and name it started with until restarted.
                if (uplinkChanged && AppConfig.CloudSyncEnabled)
                {
                    CloudUplinkClient.Instance.Restart();
                }
                AppConfig.MasterNodeEnabled = Toggle_MasterNode.IsChecked == true;

                // An exception at any step of this try shows the error dialog, but the values
                // assigned before that step have already been written to AppConfig.
                ApplicationThemeManager.Apply(dark ? ApplicationTheme.Dark : ApplicationTheme.Light, Wpf.Ui.Controls.WindowBackdropType.Mica, true);
                // The backdrop is switched only when the page is hosted in a FluentWindow; in any
                // other host only the theme changes.
                if (Window.GetWindow(this) is Wpf.Ui.Controls.FluentWindow window)
                {
                    window.WindowBackdropType = transparency ? Wpf.Ui.Controls.WindowBackdropType.Mica : Wpf.Ui.Controls.WindowBackdropType.None;
                }

                AppDialog.Show("Settings saved.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppDialog.Show("Error saving settings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Button_PairNode_Click(object sender, RoutedEventArgs e)
        {
            string hubUrl = TextBox_CloudHubUrl.Text.Trim();
            string nodeName = TextBox_CloudNodeName.Text.Trim();

            // Disabled for the whole await so a second click cannot start a second enrollment; the
            // finally block turns it back on after success, failure, the early return or an
            // exception.
            Button_PairNode.IsEnabled = false;
            try
            {
                // The URL and name are trimmed, but the pairing code is passed as typed.
                var result = await CloudEnrollment.EnrollAsync(hubUrl, TextBox_PairingCode.Text, nodeName, AppVersion);
                if (!result.Success)
                {
                    AppDialog.Show("Pairing failed: " + result.Error, "Pair Node", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The null-forgiving operators rely on a successful result always carrying a node
                // id and token.
                CloudCredentialStore.Save(new CloudNodeCredential(result.NodeId!, result.NodeToken!));
                // Uses the values captured when the button was clicked, so edits made to the boxes
                // during the await are not saved here.
                AppConfig.CloudHubUrl = hubUrl;
                AppConfig.CloudNodeName = nodeName;
                TextBox_PairingCode.Clear();
                ShowPairingState();
                if (AppConfig.CloudSyncEnabled)
                {
                    CloudUplinkClient.Instance.Restart();
                }

                // The workspace line is added only when the hub returns an email; the dialog falls
                // back to the typed name when the hub returns none.
                string workspace = string.IsNullOrWhiteSpace(result.WorkspaceEmail) ? "" : $"\nWorkspace: {result.WorkspaceEmail}";
                AppDialog.Show($"This node is paired as '{result.NodeName ?? nodeName}' (node {result.NodeId}).{workspace}",
                    "Pair Node", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppDialog.Show("Pairing failed: " + ex.Message, "Pair Node", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Button_PairNode.IsEnabled = true;
            }
        }

        private void Button_AddLocalUser_Click(object sender, RoutedEventArgs e)
        {
            var window = new AddLocalUserWindow { Owner = Window.GetWindow(this) };
            // Both conditions are needed: closing the dialog with OK without creating a user shows
            // no message.
            if (window.ShowDialog() == true && window.Created)
            {
                AppDialog.Show("Local user created.", "Add Local User", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>Asks for the backup passphrase; null when cancelled, "" (blank) means the default passphrase.</summary>
        private static string? AskPassphrase(string message) => AppDialog.Prompt(message, "Backup passphrase", "");

        private async void Button_ExportBackup_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = BackupFilter,
                FileName = $"TELROVEL-GSM_MasterNode_{DateTime.Now:yyyyMMdd_HHmmss}.56kbackup"
            };
            // Cancelling either the file dialog or the passphrase prompt returns before anything
            // is written.
            if (dialog.ShowDialog() != true) return;

            string? passphrase = AskPassphrase("Passphrase to encrypt the backup (leave blank for the default):");
            if (passphrase == null) return;

            string path = dialog.FileName;
            // A blank passphrase is passed as null, which selects the default passphrase; the
            // export runs on a worker thread, and the await resumes on the UI thread for the
            // result dialog.
            var result = await Task.Run(() => MasterNodeBackupService.ExportBackup(path, passphrase.Length == 0 ? null : passphrase));
            if (result.Success)
            {
                // The size is shown with up to two decimals: 3.456 becomes 3.46, and 2.0 becomes
                // 2.
                AppDialog.Show($"Backup exported to {result.FilePath} ({result.FileSizeMB:0.##} MB).", "Export Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                AppDialog.Show("Backup export failed: " + result.Error, "Export Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Button_RestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = BackupFilter };
            if (dialog.ShowDialog() != true) return;

            string? passphrase = AskPassphrase("Restoring replaces the master node database and settings.\nPassphrase of the backup (leave blank for the default):");
            if (passphrase == null) return;

            string path = dialog.FileName;
            // Uses the same blank-means-default rule as export, so a backup exported with a blank
            // passphrase restores with a blank one.
            var result = await Task.Run(() => MasterNodeBackupService.RestoreBackup(path, passphrase.Length == 0 ? null : passphrase));
            if (result.Success)
            {
                AppDialog.Show(result.Message, "Restore Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                // The controls are refilled with the restored values, which discards any unsaved
                // edits on the page.
                LoadSettings();
            }
            else
            {
                AppDialog.Show("Backup restore failed: " + result.Error, "Restore Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
