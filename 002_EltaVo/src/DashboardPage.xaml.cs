/*
 * Lists the GameManager server collection and refreshes summary figures once a second.
 * UpdateMetrics runs at construction and on each timer tick: it counts started servers, reads
 * physical memory and total CPU, sums player counts parsed from each started server's Players
 * text, and demotes any Started server whose process is missing or has exited. Card buttons pass a
 * server id through CommandParameter, either to GameManager start, stop, restart and update calls
 * or to the DashboardWindow, which navigates to the console or settings page and then initializes
 * it with that id. The update runs off the UI thread and reports its result in a dialog.
 */
using System.Collections.Generic;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualBasic.Devices; // For computing system RAM
using System.Diagnostics;
using System.Text.RegularExpressions;
using EltaVo.Functions;

namespace EltaVo
{
    /// <summary>
    /// Plain name and status pair with no behavior of its own.
    /// </summary>
    public class ServerInfo
    {
        public string Name { get; set; }
        public string Status { get; set; }
    }

    public partial class DashboardPage : Page
    {
        public List<ServerTable> Servers { get; set; } = new List<ServerTable>();
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so UpdateMetrics can write to the
        /// TextBlocks directly.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _metricsTimer;
        /// <summary>
        /// Stays null when creation fails, and the CPU figure then shows 0%.
        /// </summary>
        private PerformanceCounter? _cpuCounter;

        public DashboardPage()
        {
            InitializeComponent();

            // Populate ItemsControl using the live collection from GameManager
            ServerItemsControl.ItemsSource = GameManager.Servers;

            // Initialize background CPU counter natively
            try
            {
                // The "_Total" instance aggregates every processor into one percentage.
                _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            }
            catch (Exception)
            {
                // Ignore initialization failures on targets without performance counter API permissions
            }

            // Setup dynamic 1-second polling timer for resource utilization
            _metricsTimer = new System.Windows.Threading.DispatcherTimer();
            // Each tick creates a new ComputerInfo and reparses every server's player text.
            _metricsTimer.Interval = TimeSpan.FromSeconds(1);
            _metricsTimer.Tick += (s, e) => UpdateMetrics();
            _metricsTimer.Start();

            // Run once immediately on load
            UpdateMetrics();
        }

        /// <summary>
        /// One try block wraps all five steps, so an exception in an early step skips the later
        /// ones, including the watchdog, until the next tick.
        /// </summary>
        private void UpdateMetrics()
        {
            try
            {
                // 1. Count running servers vs total
                int runningCount = GameManager.Servers.Count(s => s.Status == "Started");
                // Status is compared as the exact string "Started"; with five servers of which two
                // are started, this shows "2 / 5".
                Text_RunningCount.Text = $"{runningCount} / {GameManager.Servers.Count}";

                // 2. Memory Utilization
                var ramInfo = new ComputerInfo();
                ulong totalRam = ramInfo.TotalPhysicalMemory;
                ulong availRam = ramInfo.AvailablePhysicalMemory;
                // Used memory is total minus available, divided by 2^30; for example, 17179869184
                // total and 8589934592 available gives "8.0 GB".
                double usedRamGb = (totalRam - availRam) / (1024.0 * 1024.0 * 1024.0);
                Text_RAMUsage.Text = $"{usedRamGb:N1} GB";

                // 3. CPU Utilization
                float cpuUsage = _cpuCounter?.NextValue() ?? 0;
                // A percentage counter needs two samples, so its first NextValue returns 0; the
                // reading made from the constructor shows 0% until the next tick.
                Text_CPULoad.Text = $"{cpuUsage:N0}%";

                // 4. Aggregated Active Players
                int totalPlayers = GameManager.Servers
                    .Where(s => s.Status == "Started")
                    .Sum(s =>
                        {
                            s.PID = s.PID;
                            if (string.IsNullOrWhiteSpace(s.Players))
                                return 0;
                            // Takes the leading digits before a slash: "12 / 64" counts 12, while
                            // text such as "full" counts 0.
                            var match = Regex.Match(s.Players, @"^(\d+)\s*/");
                            return match.Success ? int.Parse(match.Groups[1].Value) : 0;
                        });

                Text_ActivePlayers.Text = totalPlayers.ToString();

                // 5. Watchdog: detect external crashes (like close + reopen)
                foreach (var server in GameManager.Servers)
                {
                    // Ids that don't parse to int skip the watchdog but still get the PID touch
                    // below.
                    if (int.TryParse(server.ID, out int id))
                    {
                        var meta = GameManager.GetServerMetadata(id);
                        if (meta != null)
                        {
                            // Only Started is checked: a server stays Starting with no process
                            // while its start (repair, update, launch) runs.
                            if (meta.ServerStatus == ServerStatus.Started)
                            {
                                // The process is gone while the metadata still says Started, so
                                // both the metadata and the table row are set to Stopped and the
                                // PID is cleared.
                                if (meta.Process == null || meta.Process.HasExited)
                                {
                                    meta.Process = null;
                                    meta.ServerStatus = ServerStatus.Stopped;
                                    server.Status = "Stopped";
                                    server.PID = string.Empty;
                                    // Removes the PID stored for this id through ServerCache.
                                    ServerCache.DeletePID(server.ID);
                                }
                            }
                        }
                    }
                    server.PID = server.PID; // Touch to trigger PID cell notification
                }
            }
            catch (Exception)
            {
                // Silent catch — prevents UI loop disruption on polling errors
            }
        }

        private void OnStartClicked(object sender, RoutedEventArgs e)
        {
            // Only buttons whose CommandParameter is a string id act; any other sender is ignored.
            if (sender is Wpf.Ui.Controls.Button btn && btn.CommandParameter is string serverId)
            {
                GameManager.StartServer(serverId);
            }
        }

        private async void OnUpdateClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Wpf.Ui.Controls.Button btn && btn.CommandParameter is string serverId)
            {
                var server = GameManager.Servers.FirstOrDefault(s => s.ID == serverId);
                // A server missing from the list gets the fallback name "Server #id" and the short
                // prompt, since its status is null.
                string sName = server?.Name ?? $"Server #{serverId}";
                if (AppDialog.Show(server?.Status == "Started" || server?.Status == "Starting" ?
                    $"Server '{sName}' is currently running.\n\nUpdating will safely STOP the server, run SteamCMD depot verification and update, and automatically RESTART it when complete.\n\nProceed with update?" : 
                    $"Run SteamCMD update and validate game depot files for '{sName}'?", 
                    "Confirm Server Update", 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Navigate to terminal page to display update and verification sequence
                    if (Window.GetWindow(this) is DashboardWindow win)
                    {
                        // The console page is bound before the update task starts, so its output
                        // is already subscribed when the update begins writing.
                        win.Navigate(typeof(ConsolePage));
                        win.PageService.GetPage<ConsolePage>()?.InitializeWith(serverId);
                    }

                    // Execute async update and verification sequence safely
                    _ = Task.Run(async () =>
                    {
                        // Awaited on a pool thread; the dialog is marshalled back through
                        // Dispatcher.Invoke, and Application.Current? skips it when no application
                        // instance remains.
                        bool success = await GameManager.UpdateServer(serverId, validate: true);
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            AppDialog.Show(
                                success ? $"{sName} update completed successfully! Depot files verified." :
                                          $"SteamCMD update for {sName} encountered an issue. Please inspect console logs.",
                                "Update Finished",
                                MessageBoxButton.OK,
                                success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                        });
                    });
                }
            }
        }

        private void OnRestartClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Wpf.Ui.Controls.Button btn && btn.CommandParameter is string serverId)
            {
                // Only the id is passed; restarting is left entirely to GameManager.
                GameManager.RestartServer(serverId);
            }
        }

        private void OnStopClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Wpf.Ui.Controls.Button btn && btn.CommandParameter is string serverId)
            {
                GameManager.StopServer(serverId);
            }
        }

        private void OnTerminalClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Wpf.Ui.Controls.Button btn && btn.CommandParameter is string serverId)
            {
                if (Window.GetWindow(this) is DashboardWindow win)
                {
                    win.Navigate(typeof(ConsolePage));
                    // Navigation comes first, then the page obtained from PageService is bound to
                    // the clicked server.
                    win.PageService.GetPage<ConsolePage>()?.InitializeWith(serverId);
                }
            }
        }

        private void OnSettingsClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Wpf.Ui.Controls.Button btn && btn.CommandParameter is string serverId)
            {
                if (Window.GetWindow(this) is DashboardWindow win)
                {
                    win.Navigate(typeof(ServerSettingsPage));
                    // The settings page is bound to the clicked server's id after navigation, just
                    // as the console page is.
                    win.PageService.GetPage<ServerSettingsPage>()?.InitializeWith(serverId);
                }
            }
        }

        private void OnCardClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void Button_NewServer_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the install window closes, so LoadServers runs whether the
            // install finished or was cancelled.
            var win = new InstallServerWindow();
            win.Owner = Window.GetWindow(this);
            win.ShowDialog();
            
            // Reload list in case new server was successfully retrieved and configured
            GameManager.LoadServers();
        }

        private void Button_AddExisting_Click(object sender, RoutedEventArgs e)
        {
            // Opened modally over this page's window.
            var win = new ImportServerWindow();
            win.Owner = Window.GetWindow(this);
            win.ShowDialog();
        }

        private void OnWorkshopClicked(object sender, RoutedEventArgs e)
        {
            // Reads the bound ServerTable from DataContext to get both ID and AppId, and uses the
            // first open DashboardWindow rather than this page's own window.
            if (sender is Wpf.Ui.Controls.Button btn && btn.DataContext is ServerTable server)
            {
                var dashWin = Application.Current.Windows.OfType<DashboardWindow>().FirstOrDefault();
                if (dashWin != null)
                {
                    dashWin.Navigate(typeof(ModManagerPage));
                    dashWin.PageService.GetPage<ModManagerPage>()?.InitializeWith(server.ID, server.AppId);
                }
            }
        }

        private void Button_OpenWebUI_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the URL to the operating system so it opens in the default
                // browser; any exception is shown in an error dialog.
                Process.Start(new ProcessStartInfo(AppConfig.GetDashboardLaunchUrl())
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppDialog.Show("Could not open browser: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
