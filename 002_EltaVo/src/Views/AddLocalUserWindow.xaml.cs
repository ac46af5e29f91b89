/*
 * Lets an operator create a local sub-user with a role, a server scope and eight per-action
 * permissions. Picking a role presets the permission checkboxes, which stay editable afterwards.
 * On Create the inputs are validated and the username is checked against
 * MasterNodeDbService.Instance. The user is then created, and one LocalPermission built from the
 * checkboxes is stored for the new user's Id. Only when every step succeeds does the window set
 * Created, return a true DialogResult and close; any failure shows a dialog and keeps the window
 * open.
 */
using Wpf.Ui.Controls;
using System;
using System.Windows;
using EltaVo.Daemon;
using EltaVo.Functions;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace EltaVo.Views
{
    /// <summary>
    /// Interaction logic for AddLocalUserWindow.xaml
    /// </summary>
    public partial class AddLocalUserWindow : FluentWindow
    {
        /// <summary>
        /// Becomes true only after both the user and its permission row have been written, so a
        /// caller can read it once the dialog has closed.
        /// </summary>
        public bool Created { get; private set; }

        public AddLocalUserWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Presets the checkboxes from the role. A missing content falls back to "viewer". Any role
        /// text other than "admin" or "viewer" gets the last preset: start, stop, restart and both
        /// console rights, but no file or mod rights.
        /// </summary>
        private void ComboBox_Role_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (ComboBox_Role.SelectedItem is System.Windows.Controls.ComboBoxItem selectedItem)
            {
                string role = selectedItem.Content?.ToString() ?? "viewer";
                if (role == "admin")
                {
                    CheckBox_Start.IsChecked = true;
                    CheckBox_Stop.IsChecked = true;
                    CheckBox_Restart.IsChecked = true;
                    CheckBox_ConsoleRead.IsChecked = true;
                    CheckBox_ConsoleSend.IsChecked = true;
                    CheckBox_FileBrowse.IsChecked = true;
                    CheckBox_FileEdit.IsChecked = true;
                    CheckBox_InstallMods.IsChecked = true;
                }
                else if (role == "viewer")
                {
                    CheckBox_Start.IsChecked = false;
                    CheckBox_Stop.IsChecked = false;
                    CheckBox_Restart.IsChecked = false;
                    CheckBox_ConsoleRead.IsChecked = true;
                    CheckBox_ConsoleSend.IsChecked = false;
                    CheckBox_FileBrowse.IsChecked = true;
                    CheckBox_FileEdit.IsChecked = false;
                    CheckBox_InstallMods.IsChecked = false;
                }
                else
                {
                    CheckBox_Start.IsChecked = true;
                    CheckBox_Stop.IsChecked = true;
                    CheckBox_Restart.IsChecked = true;
                    CheckBox_ConsoleRead.IsChecked = true;
                    CheckBox_ConsoleSend.IsChecked = true;
                    CheckBox_FileBrowse.IsChecked = false;
                    CheckBox_FileEdit.IsChecked = false;
                    CheckBox_InstallMods.IsChecked = false;
                }
            }
        }

        private void Button_Create_Click(object sender, RoutedEventArgs e)
        {
            // Only the username is trimmed; the password keeps any leading or trailing spaces. A
            // blank scope is stored as "*", and any other scope is stored trimmed.
            string username = TextBox_Username.Text.Trim();
            string password = PasswordBox_Password.Password;
            string role = (ComboBox_Role.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "viewer";
            string serverScope = string.IsNullOrWhiteSpace(TextBox_ServerScope.Text) ? "*" : TextBox_ServerScope.Text.Trim();

            if (string.IsNullOrWhiteSpace(username))
            {
                AppDialog.Show("Please provide a valid username.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A password of only whitespace is rejected, but one such as " a " passes unchanged.
            if (string.IsNullOrWhiteSpace(password))
            {
                AppDialog.Show("Please provide a password for the sub-user.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // check if user exists
                var existingUser = MasterNodeDbService.Instance.GetUserByUsername(username);
                // A non-null match stops here before anything is written.
                if (existingUser != null)
                {
                    AppDialog.Show($"A user with username '{username}' already exists.", "User Exists", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Creation comes first because the permission row needs the new user's Id.
                var user = MasterNodeDbService.Instance.CreateUser(username, password, role);

                // A checkbox that is unchecked or indeterminate (null) becomes false through the
                // == true test.
                var permission = new LocalPermission
                {
                    UserId = user.Id,
                    ServerId = serverScope,
                    CanStart = CheckBox_Start.IsChecked == true,
                    CanStop = CheckBox_Stop.IsChecked == true,
                    CanRestart = CheckBox_Restart.IsChecked == true,
                    CanConsoleRead = CheckBox_ConsoleRead.IsChecked == true,
                    CanConsoleSend = CheckBox_ConsoleSend.IsChecked == true,
                    CanFileBrowse = CheckBox_FileBrowse.IsChecked == true,
                    CanFileEdit = CheckBox_FileEdit.IsChecked == true,
                    CanInstallMods = CheckBox_InstallMods.IsChecked == true
                };

                MasterNodeDbService.Instance.SetPermission(permission);

                Created = true;
                // Lets the code that called ShowDialog see true.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any exception from the lookup, the creation or the permission write lands here
                // and shows its message, and the window stays open so the operator can retry.
                AppDialog.Show($"Failed to create user: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Created stays false on cancel.
            DialogResult = false;
            Close();
        }
    }
}
