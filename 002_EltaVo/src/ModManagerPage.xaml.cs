/*
 * Manages the Steam Workshop mods of one server: it lists installed mods, pages through and
 * searches a Workshop catalog, and installs by ID or URL. It also updates or removes mods, syncs
 * key files and clears the download cache. InitializeWith must run first, because it creates the
 * ModManager, and every handler that needs it returns early while it is null. Catalog loads all go
 * through LoadWorkshopCatalogAsync, which shares _currentPage and _activeQuery with the paging and
 * search handlers. Single installs and update-all share the _isInstalling guard, so only one of
 * them runs at a time. ModManager's log and progress callbacks reach the UI through
 * Dispatcher.InvokeAsync at Background priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using EltaVo.Functions;

namespace EltaVo
{
    public partial class ModManagerPage : Page
    {
        /// <summary>
        /// Set by InitializeWith; shown in the page title and passed to ModManager.
        /// </summary>
        private string _serverId = string.Empty;
        private string _appId = string.Empty;
        /// <summary>
        /// Resolved from the server app ID; every catalog query and the curated fallback use this
        /// ID.
        /// </summary>
        private string _workshopAppId = string.Empty;
        /// <summary>
        /// Null until InitializeWith runs; every handler that uses it returns early while it is
        /// null.
        /// </summary>
        private ModManager? _modManager;
        /// <summary>
        /// Shared by single installs and update-all so a second operation is refused. While it is
        /// set, the activity card also cannot be closed.
        /// </summary>
        private bool _isInstalling = false;
        /// <summary>
        /// Holds only the catalog page currently shown; each applied fetch replaces it as a whole.
        /// </summary>
        private List<WorkshopItemDetails> _allLoadedMods = new List<WorkshopItemDetails>();
        /// <summary>Counts catalog fetches; only the latest one fills the list.</summary>
        private int _catalogFetch;

        /// <summary>
        /// One-based; LoadWorkshopCatalogAsync clamps it to at least 1.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Trimmed search text; when empty or whitespace, the catalog shows popular mods instead of
        /// search results.
        /// </summary>
        private string _activeQuery = string.Empty;

        public ModManagerPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Resets paging and search and loads the installed list synchronously. It then starts page
        /// 1 of the catalog without awaiting it, and that method catches its own errors.
        /// </summary>
        public void InitializeWith(string serverId, string appId)
        {
            _serverId = serverId;
            _appId = appId;
            _workshopAppId = SteamWorkshopService.ResolveWorkshopAppId(appId);
            _modManager = new ModManager(_serverId, _appId);

            Text_ServerName.Text = $"Mod Manager: Server #{serverId}";
            Text_WorkshopInfo.Text = $"Steam Workshop AppID: {_workshopAppId} - Browse, search, and install mods directly to your server.";

            _currentPage = 1;
            _activeQuery = string.Empty;

            LoadActiveMods();
            _ = LoadWorkshopCatalogAsync();
        }

        private void LoadActiveMods()
        {
            if (_modManager == null) return;

            // Read fresh from ModManager on each call, so installs and removals show up after this
            // runs.
            var mods = _modManager.GetInstalledMods();
            ListView_Mods.ItemsSource = mods;
            Text_ActiveCount.Text = $"{mods.Count} Installed";
        }

        private async Task LoadWorkshopCatalogAsync(int page = 1)
        {
            // Clamps the page, so a request for page 0 or below loads page 1.
            _currentPage = Math.Max(1, page);
            Text_PageInfo.Text = $"Page {_currentPage} (15 items)";

            Btn_PrevPage.IsEnabled = _currentPage > 1;
            // Next stays disabled until results arrive, so it cannot be clicked again mid-fetch.
            Btn_NextPage.IsEnabled = false;

            Text_CatalogStatus.Text = string.IsNullOrWhiteSpace(_activeQuery) 
                ? $"(Fetching popular mods - Page {_currentPage}...)"
                : $"(Searching \"{_activeQuery}\" - Page {_currentPage}...)";

            Btn_RefreshCatalog.IsEnabled = false;
            // Each call takes a new number. For example, two quick Next clicks start fetches 3 and
            // 4; if fetch 3 finishes last it sees 3 != 4 and leaves the list alone.
            int fetch = ++_catalogFetch;
            try
            {
                List<WorkshopItemDetails> mods;
                if (string.IsNullOrWhiteSpace(_activeQuery))
                {
                    // Popular mode sorts by total unique subscribers, 15 items per page.
                    mods = await SteamWorkshopService.SearchWorkshopAsync(_workshopAppId, "", "totaluniquesubscribers", _currentPage, 15);
                    
                    // Fallback to curated list if search API fails to return items on page 1
                    if (mods.Count == 0 && _currentPage == 1)
                    {
                        // The curated list is tried only for page 1 of popular mode, so later
                        // empty pages stay empty.
                        var modIds = SteamWorkshopService.GetCuratedModIds(_workshopAppId);
                        if (modIds.Count > 0)
                        {
                            mods = await SteamWorkshopService.FetchItemsDetailsAsync(modIds);
                        }
                    }
                }
                else
                {
                    // Search mode sorts by trend instead of subscribers.
                    mods = await SteamWorkshopService.SearchWorkshopAsync(_workshopAppId, _activeQuery, "trend", _currentPage, 15);
                }
                // A later Previous, Next or search has taken over; its result fills the list.
                if (fetch != _catalogFetch) return;

                _allLoadedMods = mods;
                ListView_WorkshopCatalog.ItemsSource = _allLoadedMods;
                
                // Any non-empty page enables Next, even a short last page. The following request
                // then shows the no-more-results text and keeps Next disabled.
                Btn_NextPage.IsEnabled = mods.Count > 0;
                Text_CatalogStatus.Text = _allLoadedMods.Count > 0 ? $"({_allLoadedMods.Count} mods on Page {_currentPage})" : "(No more results on this page)";
            }
            catch (Exception)
            {
                Text_CatalogStatus.Text = "(Failed to load catalog)";
            }
            finally
            {
                Btn_RefreshCatalog.IsEnabled = true;
            }
        }

        /// <summary>
        /// Accepts either a bare Workshop ID or a Workshop URL. The box is cleared before the
        /// install starts.
        /// </summary>
        private async void Button_Install_Click(object sender, RoutedEventArgs e)
        {
            string inputId = TextBox_WorkshopId.Text.Trim();
            if (string.IsNullOrEmpty(inputId)) return;

            var parsedId = ExtractWorkshopId(inputId);
            
            TextBox_WorkshopId.Text = string.Empty;
            await ExecuteModInstallation(parsedId);
        }

        private async void Button_CatalogInstall_Click(object sender, RoutedEventArgs e)
        {
            // Catalog row buttons carry the Workshop ID in Tag; a missing, non-string or blank tag
            // does nothing.
            if (sender is FrameworkElement btn && btn.Tag is string workshopId && !string.IsNullOrWhiteSpace(workshopId))
            {
                await ExecuteModInstallation(workshopId);
            }
        }

        /// <summary>
        /// Queues each line onto the UI thread, so it can be passed to ModManager as a callback.
        /// "ACTION REQUIRED" is matched case-sensitively, while the other two phrases ignore case.
        /// </summary>
        private void AppendInstallLog(string line)
        {
            Dispatcher.InvokeAsync(() =>
            {
                Text_InstallLog.Text += line + Environment.NewLine;
                Scroll_InstallLog.ScrollToEnd();

                if (line.Contains("ACTION REQUIRED") || line.Contains("confirm the login", StringComparison.OrdinalIgnoreCase))
                {
                    Text_InstallStatus.Text = "Waiting for Steam Mobile App Confirmation on your phone...";
                    // Amber status marks that the install is waiting on the user's phone.
                    Text_InstallStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 191, 36));
                }
                else if (line.Contains("Downloading item", StringComparison.OrdinalIgnoreCase))
                {
                    Text_InstallStatus.Text = line;
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// The first progress report switches the bar from indeterminate to a real value. The
        /// status shows whole percent, so 42.6 displays as 43%.
        /// </summary>
        private void UpdateInstallProgress(double percent)
        {
            Dispatcher.InvokeAsync(() =>
            {
                Progress_ModInstall.IsIndeterminate = false;
                Progress_ModInstall.Value = percent;
                Text_InstallStatus.Text = $"Installing Mod... ({percent:F0}%)";
            }, DispatcherPriority.Background);
        }

        private void Button_CloseActivity_Click(object sender, RoutedEventArgs e)
        {
            // The close button is also disabled during installs; this check covers any other way
            // the handler is reached.
            if (!_isInstalling)
            {
                Card_InstallActivity.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A second call is ignored while one is running. The callbacks are queued at Background
        /// priority, so they are let run before the final status is set.
        /// </summary>
        private async Task ExecuteModInstallation(string workshopId)
        {
            // A call made while another install or update is running returns without any message.
            if (_modManager == null || _isInstalling) return;

            _isInstalling = true;
            Btn_InstallManual.IsEnabled = false;
            Btn_CloseActivity.IsEnabled = false;
            Card_InstallActivity.Visibility = Visibility.Visible;
            // The log is cleared at the start of each install, so it only shows the current run.
            Text_InstallLog.Text = string.Empty;
            Text_InstallStatus.Text = $"Installing Workshop Mod #{workshopId}...";
            Text_InstallStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248));
            
            Progress_ModInstall.IsIndeterminate = true;
            Progress_ModInstall.Value = 0;

            try
            {
                var (success, message) = await _modManager.InstallMod(workshopId, AppendInstallLog, UpdateInstallProgress);
                // Without this wait, a queued UpdateInstallProgress could run after the result
                // below and overwrite "Success" with an "Installing Mod..." percentage.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                // Reloaded whether the install succeeded or failed, since a failed run may still
                // have changed folders.
                LoadActiveMods();

                Progress_ModInstall.IsIndeterminate = false;
                if (success)
                {
                    Progress_ModInstall.Value = 100;
                    Text_InstallStatus.Text = $"Success: {message}";
                    Text_InstallStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
                }
                else
                {
                    Progress_ModInstall.Value = 0;
                    Text_InstallStatus.Text = $"Failed: {message}";
                    Text_InstallStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113));
                }
            }
            catch (Exception ex)
            {
                Progress_ModInstall.IsIndeterminate = false;
                Text_InstallStatus.Text = $"Error: {ex.Message}";
                Text_InstallStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113));
                // Also queued through the dispatcher, like ModManager's own log lines.
                AppendInstallLog($"[EXCEPTION] {ex.Message}");
            }
            finally
            {
                // Runs after success, failure or an exception, so the guard and buttons are always
                // released.
                _isInstalling = false;
                Btn_InstallManual.IsEnabled = true;
                Btn_CloseActivity.IsEnabled = true;
            }
        }

        private void Button_RemoveMod_Click(object sender, RoutedEventArgs e)
        {
            if (_modManager == null) return;

            // The row's DataContext supplies the mod; a sender without an InstalledModItem is
            // ignored.
            if (sender is FrameworkElement fe && fe.DataContext is InstalledModItem mod)
            {
                var result = MessageBox.Show($"Are you sure you want to remove '{mod.FolderName}'?", 
                                             "Confirm Removal", 
                                             MessageBoxButton.YesNo, 
                                             MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // The list is reloaded only when RemoveMod reports true; otherwise the row
                    // stays and a warning explains why.
                    if (_modManager.RemoveMod(mod.FolderName))
                    {
                        LoadActiveMods();
                    }
                    else
                    {
                        MessageBox.Show($"Could not delete folder for {mod.FolderName}. It may currently be in use by a running server.", 
                                        "Error", 
                                        MessageBoxButton.OK, 
                                        MessageBoxImage.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Reinstalls each installed mod in turn, awaiting each before the next. A failed result
        /// only leaves successCount unchanged, but an exception stops the remaining mods.
        /// </summary>
        private async void Button_UpdateAll_Click(object sender, RoutedEventArgs e)
        {
            if (_modManager == null || _isInstalling) return;

            // This snapshot is both the count shown in the confirmation and the list iterated
            // below.
            var mods = _modManager.GetInstalledMods();
            if (mods.Count == 0)
            {
                MessageBox.Show("No installed mods to update.", "No Mods", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show($"Update all {mods.Count} installed mod(s)?\nMake sure the server is stopped before updating.", 
                                          "Confirm Update", 
                                          MessageBoxButton.YesNo, 
                                          MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            _isInstalling = true;
            Btn_UpdateAll.IsEnabled = false;
            Btn_InstallManual.IsEnabled = false;
            Btn_CloseActivity.IsEnabled = false;
            Card_InstallActivity.Visibility = Visibility.Visible;
            Text_InstallLog.Text = string.Empty;
            Text_InstallStatus.Text = $"Updating {mods.Count} Mod(s)...";
            Text_InstallStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248));
            Progress_ModInstall.IsIndeterminate = true;

            try
            {
                int successCount = 0;
                foreach (var mod in mods)
                {
                    if (!string.IsNullOrWhiteSpace(mod.WorkshopId))
                    {
                        // The mod's current folder name is passed along with its Workshop ID.
                        var installResult = await _modManager.InstallMod(mod.WorkshopId, AppendInstallLog, UpdateInstallProgress, mod.FolderName);
                        if (installResult.Success) successCount++;
                    }
                    else
                    {
                        // Skipped mods still count in the total, so 3 mods with one skipped and
                        // two successes show "Updated 2/3".
                        AppendInstallLog($"[Skip] {mod.FolderName} has no Steam Workshop ID in meta.cpp or .workshop_id tag file.");
                    }
                }

                // Queued log and progress callbacks run before the summary is shown.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                LoadActiveMods();
                Progress_ModInstall.IsIndeterminate = false;
                // Set to 100 whatever the success count was, because the loop has finished.
                Progress_ModInstall.Value = 100;
                Text_InstallStatus.Text = $"Updated {successCount}/{mods.Count} mod(s) successfully.";
                Text_InstallStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
            }
            catch (Exception ex)
            {
                Progress_ModInstall.IsIndeterminate = false;
                Text_InstallStatus.Text = $"Update Error: {ex.Message}";
                Text_InstallStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113));
            }
            finally
            {
                _isInstalling = false;
                Btn_UpdateAll.IsEnabled = true;
                Btn_InstallManual.IsEnabled = true;
                Btn_CloseActivity.IsEnabled = true;
            }
        }

        private void Button_RepairKeys_Click(object sender, RoutedEventArgs e)
        {
            if (_modManager == null) return;
            // The returned count is the number of .bikey files synchronized; it is shown to the
            // user as-is.
            int repaired = _modManager.RepairModKeys();
            MessageBox.Show($"Key signature check complete. Synchronized {repaired} .bikey files to keys directory.", 
                            "Keys Synchronized", 
                            MessageBoxButton.OK, 
                            MessageBoxImage.Information);
        }

        private void Button_ClearCache_Click(object sender, RoutedEventArgs e)
        {
            if (_modManager == null) return;
            _modManager.ClearWorkshopCache();
            MessageBox.Show("SteamCMD workshop staging cache cleared.", "Cache Cleared", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void Button_RefreshCatalog_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the current page with the current query, so paging position and search are
            // kept.
            await LoadWorkshopCatalogAsync(_currentPage);
        }

        private async void Button_SearchMods_Click(object sender, RoutedEventArgs e)
        {
            await PerformSearch();
        }

        private async void TextBox_SearchMods_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await PerformSearch();
            }
        }

        private async Task PerformSearch()
        {
            // Empty text returns the catalog to popular mode; a new query always restarts at page
            // 1.
            _activeQuery = TextBox_SearchMods.Text.Trim();
            _currentPage = 1;
            await LoadWorkshopCatalogAsync(1);
        }

        private async void Button_PrevPage_Click(object sender, RoutedEventArgs e)
        {
            // The button is already disabled on page 1; this check covers any other way the
            // handler is reached.
            if (_currentPage > 1)
            {
                await LoadWorkshopCatalogAsync(_currentPage - 1);
            }
        }

        private async void Button_NextPage_Click(object sender, RoutedEventArgs e)
        {
            // There is no upper bound here; Next is only re-enabled after a non-empty page.
            await LoadWorkshopCatalogAsync(_currentPage + 1);
        }

        /// <summary>
        /// For input containing "?id=", it takes the text after the first "?id=" up to the next
        /// "&amp;". For example, "...filedetails/?id=123456&amp;searchtext=x" gives "123456". Other
        /// input is returned trimmed and is not checked to be numeric.
        /// </summary>
        private static string ExtractWorkshopId(string input)
        {
            if (input.Contains("?id="))
            {
                return input.Split(new[] { "?id=" }, StringSplitOptions.None)[1].Split('&')[0].Trim();
            }
            return input.Trim();
        }

        private void Button_Back_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses page history when there is one. Otherwise it asks the first open
                // DashboardWindow to show DashboardPage, and does nothing if none is open.
                if (NavigationService != null && NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
                else
                {
                    var dashboard = Application.Current.Windows.OfType<DashboardWindow>().FirstOrDefault();
                    dashboard?.Navigate(typeof(DashboardPage));
                }
            }
            catch { }
        }
    }
}
