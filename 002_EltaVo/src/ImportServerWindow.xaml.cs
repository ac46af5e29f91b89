/*
 * Adds servers to the application in two ways, shown as tabs: scanning an older EltaVo folder for
 * server configs and importing the ticked ones, or describing a custom server by folder, launcher,
 * arguments and ports. The tab handlers only toggle which panel and which action button are
 * visible. A scan fills _discoveredServers, which the list binds to and which the import step
 * later filters by IsSelected. The custom tab hands off to the scan tab when its folder holds
 * configs\EltaVo.cfg. A successful import sets ImportedServerId and closes with DialogResult true,
 * so the caller reads the ID after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EltaVo.Daemon;
using EltaVo.Functions;
using Wpf.Ui.Controls;

namespace EltaVo
{
    public partial class ImportServerWindow : FluentWindow
    {
        /// <summary>
        /// Null until an import succeeds; during a scan import each success overwrites it, so after
        /// several it holds the ID of the last successful server.
        /// </summary>
        public string? ImportedServerId { get; private set; }
        /// <summary>
        /// Replaced by each scan and bound as the list's ItemsSource, so IsSelected ticks made in
        /// the list are read back from these same objects at import time.
        /// </summary>
        private List<DiscoveredBravaniaServer> _discoveredServers = new();

        public ImportServerWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the scan panel and its import button and hides the custom panel and Add button;
        /// TabBtn_Custom_Click is the exact mirror, so a control added to either panel must be
        /// toggled in both handlers.
        /// </summary>
        private void TabBtn_Bravania_Click(object sender, RoutedEventArgs e)
        {
            Panel_ImportBravania.Visibility = Visibility.Visible;
            Panel_CustomServer.Visibility = Visibility.Collapsed;
            TabBtn_Bravania.Appearance = ControlAppearance.Primary;
            TabBtn_Custom.Appearance = ControlAppearance.Secondary;
            BtnImportBravania.Visibility = Visibility.Visible;
            AddButton.Visibility = Visibility.Collapsed;
        }

        private void TabBtn_Custom_Click(object sender, RoutedEventArgs e)
        {
            Panel_ImportBravania.Visibility = Visibility.Collapsed;
            Panel_CustomServer.Visibility = Visibility.Visible;
            TabBtn_Bravania.Appearance = ControlAppearance.Secondary;
            TabBtn_Custom.Appearance = ControlAppearance.Primary;
            BtnImportBravania.Visibility = Visibility.Collapsed;
            AddButton.Visibility = Visibility.Visible;
        }

        #region EltaVo Folder Scanner
        /// <summary>
        /// Setting BravaniaFolderBox.Text raises its TextChanged handler, which also scans when the
        /// folder exists and the text actually changed, so a scan can start from both places.
        /// </summary>
        private void BrowseBravaniaFolder_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select your old EltaVo root folder or servers folder",
                UseDescriptionForTitle = true
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                BravaniaFolderBox.Text = dialog.SelectedPath;
                ScanBravania();
            }
        }

        private void ScanBravania_Click(object sender, RoutedEventArgs e)
        {
            ScanBravania();
        }

        /// <summary>
        /// Rescans on each edit once the text, with whitespace and surrounding quotes trimmed,
        /// names an existing directory, so a pasted path wrapped in quotes still matches.
        /// </summary>
        private void BravaniaFolderBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Directory.Exists(BravaniaFolderBox.Text.Trim().Trim('"')))
            {
                ScanBravania();
            }
        }

        /// <summary>
        /// Every result widget is hidden first so an empty or failed scan leaves nothing from a
        /// previous folder; a missing path returns with all of them hidden and the import button
        /// left as it was.
        /// </summary>
        private void ScanBravania()
        {
            BravaniaErrorText.Visibility = Visibility.Collapsed;
            BravaniaStatusText.Visibility = Visibility.Collapsed;
            Card_SwitchStorage.Visibility = Visibility.Collapsed;
            BravaniaListHeader.Visibility = Visibility.Collapsed;
            BravaniaListBorder.Visibility = Visibility.Collapsed;
            ChkCopyFiles.Visibility = Visibility.Collapsed;

            var path = BravaniaFolderBox.Text.Trim().Trim('"');
            if (!Directory.Exists(path)) return;

            var servers = ServerImporter.ScanBravaniaServers(path);
            _discoveredServers = servers;

            if (servers.Count > 0)
            {
                // Resetting to null first makes the ItemsControl rebuild its items even when the
                // same list instance is assigned again.
                BravaniaServersItemsControl.ItemsSource = null;
                BravaniaServersItemsControl.ItemsSource = _discoveredServers;

                Card_SwitchStorage.Visibility = Visibility.Visible;
                BravaniaListHeader.Visibility = Visibility.Visible;
                BravaniaListBorder.Visibility = Visibility.Visible;
                ChkCopyFiles.Visibility = Visibility.Visible;

                BravaniaStatusText.Text = $"Discovered {servers.Count} server(s). Select which servers to import, or switch your active storage directly.";
                BravaniaStatusText.Visibility = Visibility.Visible;
                // The caption counts every discovered server, not the ticked ones; three found
                // gives "Import 3 Server(s)".
                BtnImportBravania.Content = $"Import {servers.Count} Server(s)";
                BtnImportBravania.IsEnabled = true;
            }
            else
            {
                BravaniaStatusText.Text = "No EltaVo servers found in this directory. Make sure the folder contains 'configs\\EltaVo.cfg' or subfolders with server configs.";
                BravaniaStatusText.Visibility = Visibility.Visible;
                BtnImportBravania.IsEnabled = false;
            }
        }

        /// <summary>
        /// Points the application's server storage at the chosen folder instead of copying servers;
        /// the message reads AppConfig.ServerDirectory after the await, and the window closes with
        /// DialogResult true without setting ImportedServerId.
        /// </summary>
        private async void UseAsActiveStorage_Click(object sender, RoutedEventArgs e)
        {
            var path = BravaniaFolderBox.Text.Trim().Trim('"');
            if (!Directory.Exists(path)) return;

            await ServerImporter.SetActiveServerDirectoryAsync(path);
            
            AppDialog.Show($"56K-GSM server storage directory set to:\n{AppConfig.ServerDirectory}\n\nServers have been refreshed and loaded in-place.", "Storage Updated", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Servers are imported one at a time, each awaited before the next, and a failure is
        /// recorded under the server's name instead of stopping the loop.
        /// </summary>
        private async void ImportSelectedBravania_Click(object sender, RoutedEventArgs e)
        {
            var selected = _discoveredServers.Where(s => s.IsSelected).ToList();
            if (selected.Count == 0)
            {
                BravaniaErrorText.Text = "Please select at least one server to import.";
                BravaniaErrorText.Visibility = Visibility.Visible;
                return;
            }

            // Disabled for the whole loop so a second click cannot start another import of the
            // same selection.
            BtnImportBravania.IsEnabled = false;
            BtnImportBravania.Content = "Importing...";
            BravaniaErrorText.Visibility = Visibility.Collapsed;

            bool copyFiles = ChkCopyFiles.IsChecked == true;
            int imported = 0;
            var errors = new List<string>();

            foreach (var server in selected)
            {
                var result = await ServerImporter.ImportBravaniaServerAsync(server, copyFiles);
                if (result.Success)
                {
                    imported++;
                    ImportedServerId = result.ServerId;
                }
                else
                {
                    errors.Add($"{server.Name}: {result.Error}");
                }
            }

            // Restored with the selected count, unlike the scan, which shows the discovered count.
            BtnImportBravania.IsEnabled = true;
            BtnImportBravania.Content = $"Import {selected.Count} Server(s)";

            // Any error keeps the window open with a tally, so two of three succeeding shows
            // "Imported 2/3 server(s). Errors:" and the failing lines; the imported servers stay
            // imported and ImportedServerId keeps the last success.
            if (errors.Count > 0)
            {
                BravaniaErrorText.Text = $"Imported {imported}/{selected.Count} server(s). Errors:\n" + string.Join("\n", errors);
                BravaniaErrorText.Visibility = Visibility.Visible;
            }
            else
            {
                AppDialog.Show($"Successfully imported {imported} server(s) into 56K-GSM!", "Import Complete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
        }
        #endregion

        #region Original / Custom Folder Mode
        /// <summary>
        /// Only fills FolderBox; FolderBox_TextChanged then performs launcher detection or the
        /// hand-off to the scan tab.
        /// </summary>
        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select the folder that contains your server",
                UseDescriptionForTitle = true
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                FolderBox.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Builds a context menu anchored on DetectSteamBtn with one item per detected install.
        /// Each item's closure captures its own tuple values. Setting FolderBox first raises
        /// FolderBox_TextChanged, which may fill the launcher list and name; the following NameBox
        /// and LauncherCombo assignments then replace those detected values.
        /// </summary>
        private void DetectSteam_Click(object sender, RoutedEventArgs e)
        {
            var servers = ServerImporter.FindInstalledSteamServers();
            if (servers.Count == 0)
            {
                AppDialog.Show(
                    "No installed dedicated servers detected in your Steam library folders.",
                    "Steam Scan", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var menu = new System.Windows.Controls.ContextMenu();
            foreach (var (title, installDir, launcher) in servers)
            {
                var item = new System.Windows.Controls.MenuItem { Header = $"{title} ({Path.GetFileName(installDir)})" };
                item.Click += (_, _) =>
                {
                    FolderBox.Text = installDir;
                    NameBox.Text = title;
                    LauncherCombo.Text = launcher;
                };
                menu.Items.Add(item);
            }
            menu.PlacementTarget = DetectSteamBtn;
            menu.IsOpen = true;
        }

        /// <summary>
        /// InitialDirectory falls back to empty when FolderBox is not an existing folder, leaving
        /// the dialog at its default location.
        /// </summary>
        private void BrowseFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select the server executable or start script",
                Filter = "Server launchers|*.exe;*.bat;*.cmd;*.jar;*.ps1|All files|*.*",
                InitialDirectory = Directory.Exists(FolderBox.Text) ? FolderBox.Text : string.Empty
            };
            if (dialog.ShowDialog(this) != true) return;

            // The case-insensitive comparison ignoring trailing backslashes avoids rewriting
            // FolderBox with an equivalent path, which would raise FolderBox_TextChanged and rerun
            // launcher detection; the launcher is set afterwards so the chosen file wins over the
            // first detected one.
            var selectedDir = Path.GetDirectoryName(dialog.FileName)!;
            if (!string.Equals(FolderBox.Text.TrimEnd('\\'), selectedDir.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
                FolderBox.Text = selectedDir;
            LauncherCombo.Text = dialog.FileName;
        }

        private void FolderBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var path = FolderBox.Text.Trim().Trim('"');
            if (!Directory.Exists(path)) return;

            // Intelligent folder scan detection: If pointing to an old EltaVo root folder, switch directly!
            var bravaniaCfg = Path.Combine(path, "configs", "EltaVo.cfg");
            // A folder holding configs\EltaVo.cfg is treated as an old EltaVo root and is
            // handled by the EltaVo tab, not added as a custom server.
            if (File.Exists(bravaniaCfg))
            {
                // Setting this box raises BravaniaFolderBox_TextChanged, which runs the scan because
                // the folder exists. Switching tabs then only changes which panel is visible.
                BravaniaFolderBox.Text = path;
                // Calling the tab handler directly reuses its visibility changes; the return skips
                // launcher detection for this folder.
                TabBtn_Bravania_Click(this, new RoutedEventArgs());
                return;
            }

            // The first found launcher becomes the default, and the name is taken from the
            // folder's last segment only when NameBox is empty, so a typed name survives; a folder
            // path ending in a backslash still yields its own name.
            var launchers = ServerImporter.FindLaunchers(path);
            LauncherCombo.ItemsSource = launchers;
            if (launchers.Count > 0) LauncherCombo.Text = launchers[0];
            if (string.IsNullOrWhiteSpace(NameBox.Text)) NameBox.Text = Path.GetFileName(path.TrimEnd('\\'));
        }

        /// <summary>
        /// A folder that does not exist is passed as null instead of being rejected here, leaving
        /// validation to ImportAsync, whose Error text is shown as returned. The button is
        /// re-enabled before the result check so it works again after a failure.
        /// </summary>
        private async void Add_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            AddButton.IsEnabled = false;

            var path = FolderBox.Text.Trim().Trim('"');
            var result = await ServerImporter.ImportAsync(new ImportRequest(
                NameBox.Text,
                LauncherCombo.Text,
                Directory.Exists(path) ? path : null,
                ArgsBox.Text,
                PortBox.Text,
                QueryPortBox.Text,
                StopBox.Text,
                null,
                30));

            AddButton.IsEnabled = true;
            if (!result.Success)
            {
                ErrorText.Text = result.Error;
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            ImportedServerId = result.ServerId;
            DialogResult = true;
            Close();
        }
        #endregion

        /// <summary>
        /// Closes without setting DialogResult, so ShowDialog reports false even if a partial scan
        /// import already set ImportedServerId.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
