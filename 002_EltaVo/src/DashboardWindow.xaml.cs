/*
 * Main window of the desktop app. On construction it applies the saved theme, creates the tray
 * icon, begins loading plugins, the API server, the uplink client and auto-start servers in the
 * background, starts enabled bots, and registers one cached instance of each page with the
 * navigation control. A window-wide wheel handler scrolls the innermost ScrollViewer under the
 * pointer that can still move, falling back to the current page's main one. Closing either hides
 * the window to the tray, or cancels the close and runs an asynchronous shutdown that stops
 * servers, bots and services before ending the application. The two flags keep that shutdown from
 * running twice and keep it from being turned into a hide.
 */
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EltaVo.Functions;
using EltaVo.DiscordBot;
using System.Windows.Input;
using System.Diagnostics;

namespace EltaVo;

public partial class DashboardWindow : FluentWindow, INavigationWindow
{
    private readonly NavigationPageService _pageService;
    private System.Windows.Forms.NotifyIcon? _notifyIcon;
    /// <summary>
    /// Set only by the graceful shutdown; while false and minimize-to-tray is on, OnClosing hides
    /// the window instead of closing it.
    /// </summary>
    private bool _isExplicitExit = false;
    /// <summary>
    /// Guards ShutdownGracefullyAsync against a second run, and tells OnClosing whether the close
    /// it sees comes after shutdown has begun.
    /// </summary>
    private bool _shutdownStarted = false;

    public NavigationPageService PageService => _pageService;

    public DashboardWindow()
    {
        InitializeComponent();
        ApplyInitialSettings();
        SetupTrayIcon();
        ServerPath.CreateAndFixDirectories();
        // Not awaited: the constructor carries on while plugins load, and a failure there is only
        // written to the debug log.
        _ = InitializeNodeServicesAsync();

        // Start enabled bots
        try
        {
            foreach (var botId in Configs.GetBotIds())
            {
                try
                {
                    // The ContainsKey check keeps a bot already registered under this id from
                    // being created and started a second time.
                    if (Configs.IsBotEnabled(botId) && !GameManager.DiscordBots.ContainsKey(botId))
                    {
                        var bot = new Bot(botId);
                        GameManager.DiscordBots[botId] = bot;
                        bot.Start();
                    }
                }
                catch (Exception ex)
                {
                    // One failing bot is skipped; the later enabled bots still start.
                    Debug.WriteLine($"[DashboardWindow] Bot {botId} startup exception: {ex}");
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[DashboardWindow] Bot startup exception: {ex}");
        }

        // Each page is built once here and reused; GetCurrentPage reads from this service, so a
        // page not registered here can't be found by the wheel fallback or the focus code.
        _pageService = new NavigationPageService();
        _pageService.SetPage<DashboardPage>();
        _pageService.SetPage<ServerForgePage>();
        _pageService.SetPage<ConsolePage>();
        _pageService.SetPage<DiscordPage>();
        _pageService.SetPage<APIPage>();
        _pageService.SetPage<SettingsPage>();
        _pageService.SetPage<ModManagerPage>();
        _pageService.SetPage<ServerSettingsPage>();
        _pageService.SetPage<HelpPage>();
        
        RootNavigation.SetPageService(_pageService);

        // Route mouse wheel to the ScrollViewer under the pointer first,
        // falling back to the current page's ScrollViewer.
        AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnGlobalPreviewMouseWheel), true);
        // Moves keyboard focus after every navigation so keyboard scrolling applies to the newly
        // shown page.
        RootNavigation.Navigated += (s, e) => FocusScrollViewer();
    }

    private async Task InitializeNodeServicesAsync()
    {
        // One try covers every step, so an exception from plugin loading, a service start or any
        // server start skips everything after it, including the remaining auto-start servers.
        try
        {
            // Plugins are fully loaded before the API server starts and before the server list is
            // read for auto-start.
            await GameManager.LoadPlugins(shouldAwait: true);
            EltaVo.Daemon.ApiServer.Start();
            EltaVo.Daemon.CloudUplinkClient.Instance.Start();

            // Servers set to Auto Start are started, one after another, once the list is loaded.
            foreach (var server in GameManager.Servers.ToList().Where(s => new ServerConfig(s.ID).AutoStart))
                await GameManager.StartServer(server.ID);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[DashboardWindow] Node service startup exception: {ex}");
        }
    }

    /// <summary>
    /// Registered with handledEventsToo, so it also receives wheel events a child already handled,
    /// and leaves those alone. It walks up from the element under the pointer and scrolls the first
    /// ScrollViewer that can still move in the wheel's direction; one already at its edge passes
    /// the event on to its ancestors, so an inner list at its end hands scrolling to the outer
    /// page.
    /// </summary>
    private void OnGlobalPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }

        // 1) Pointer ancestor chain (normal path)
        DependencyObject? element = Mouse.DirectlyOver as DependencyObject;
        while (element != null)
        {
            if (element is ScrollViewer scrollViewer &&
                scrollViewer.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled &&
                scrollViewer.ScrollableHeight > 0)
            {
                bool scrollingUp = e.Delta > 0;
                bool scrollingDown = e.Delta < 0;
                // Edge tests only count in the direction of travel: at offset 0, scrolling down
                // still moves, scrolling up does not.
                bool atTop = scrollingUp && scrollViewer.VerticalOffset <= 0;
                bool atBottom = scrollingDown && scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight;

                if (!atTop && !atBottom)
                {
                    // One notch reports Delta 120 and is scaled to 48 pixels: Delta 120 lowers the
                    // offset by 48 (scrolls up), Delta -240 raises it by 96 (scrolls down).
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - (e.Delta / 120.0 * 48.0));
                    e.Handled = true;
                    return;
                }
            }

            try
            {
                // GetParent throws for elements that aren't visuals, such as text content
                // elements; the walk then stops and the page fallback below is tried.
                element = VisualTreeHelper.GetParent(element);
            }
            catch
            {
                break;
            }
        }

        // 2) Fallback: the active nav page's named or first scrollable child
        if (GetCurrentPage() is System.Windows.Controls.Page currentPage)
        {
            // Same lookup as FocusScrollViewer: a ScrollViewer named MainScroll, otherwise the
            // first one found depth-first in the page content.
            var scroll = currentPage.FindName("MainScroll") as ScrollViewer
                ?? FindScrollViewerInElement(currentPage.Content as DependencyObject);
            if (scroll != null && scroll.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled &&
                scroll.ScrollableHeight > 0)
            {
                bool scrollingUp = e.Delta > 0;
                bool scrollingDown = e.Delta < 0;
                if (!(scrollingUp && scroll.VerticalOffset <= 0) &&
                    !(scrollingDown && scroll.VerticalOffset >= scroll.ScrollableHeight))
                {
                    scroll.ScrollToVerticalOffset(scroll.VerticalOffset - (e.Delta / 120.0 * 48.0));
                    e.Handled = true;
                }
            }
        }
    }


    /// <summary>
    /// The theme is always applied with a Mica backdrop, then the window's own backdrop is set from
    /// the transparency preference. An exception at any step skips the rest, including the system
    /// theme watcher.
    /// </summary>
    private void ApplyInitialSettings()
    {
        // Apply theme from user preferences
        try
        {
            if (AppConfig.DarkTheme)
            {
                ApplicationThemeManager.Apply(ApplicationTheme.Dark, WindowBackdropType.Mica, true);
            }
            else
            {
                ApplicationThemeManager.Apply(ApplicationTheme.Light, WindowBackdropType.Mica, true);
            }

            // Apply transparency setting
            if (AppConfig.Transparency)
            {
                WindowBackdropType = WindowBackdropType.Mica;
            }
            else
            {
                WindowBackdropType = WindowBackdropType.None;
            }

            // Watch for system theme changes
            SystemThemeWatcher.Watch(this, WindowBackdropType.Mica, true);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[DashboardWindow] ApplyInitialSettings exception: {ex}");
        }
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Navigate to dashboard on window load
        RootNavigation.Navigate(typeof(DashboardPage));
        FocusScrollViewer();
    }

    /// <summary>Give keyboard focus to the active page's main ScrollViewer.</summary>
    private void FocusScrollViewer()
    {
        if (GetCurrentPage() is not System.Windows.Controls.Page currentPage)
            return;
        var scroll = currentPage.FindName("MainScroll") as ScrollViewer
            ?? FindScrollViewerInElement(currentPage.Content as DependencyObject);
        if (scroll != null)
            scroll.Focus();
    }

    /// <summary>
    /// Depth-first, children in order; returns obj itself when it is a ScrollViewer, so a
    /// ScrollViewer nested inside a found one is never reached. Example: a Grid holding a Border
    /// that wraps ScrollViewer A, followed by ScrollViewer B, returns A.
    /// </summary>
    private ScrollViewer? FindScrollViewerInElement(DependencyObject? obj)
    {
        if (obj == null)
            return null;

        if (obj is ScrollViewer sv)
            return sv;

        int childCount = VisualTreeHelper.GetChildrenCount(obj);
        for (int i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(obj, i);
            var result = FindScrollViewerInElement(child);
            if (result != null)
                return result;
        }

        return null;
    }

    /// <summary>
    /// Maps the selected navigation item's target page type to the instance cached in the page
    /// service; returns null when nothing is selected, when the type is unregistered, or when the
    /// lookup throws.
    /// </summary>
    private System.Windows.FrameworkElement? GetCurrentPage()
    {
        try
        {
            var selected = RootNavigation.SelectedItem;
            if (selected?.TargetPageType is Type target)
            {
                return _pageService.GetPage(target);
            }
        }
        catch { }
        return null;
    }

    public INavigationView GetNavigation() => RootNavigation;

    public bool Navigate(Type pageType) => RootNavigation.Navigate(pageType);

    public void SetPageService(IPageService pageService) => RootNavigation.SetPageService(pageService);

    public void SetServiceProvider(IServiceProvider serviceProvider) { }

    public void ShowWindow() => Show();

    public void CloseWindow() => Close();

    /// <summary>
    /// Graceful shutdown: hide window, stop servers and bots, then exit.
    /// </summary>
    private async Task ShutdownGracefullyAsync()
    {
        // Both the tray Exit item and OnClosing call this; the flag makes every later call return
        // at once.
        if (_shutdownStarted)
            return;

        _shutdownStarted = true;
        // Set before anything else so any close that follows is not turned into a hide-to-tray.
        _isExplicitExit = true;

        try { Hide(); } catch { }

        if (_notifyIcon != null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        try
        {
            // Each stop stage has its own empty catch so a failure does not prevent the later
            // stages; a throw inside the bot loop still skips the bots after it. The loop iterates
            // a copy of the bot collection.
            await GameManager.StopAllServers();
        }
        catch { }

        try
        {
            foreach (var bot in GameManager.DiscordBots.Values.ToList())
                await bot.Stop();
        }
        catch { }

        EltaVo.Daemon.ApiServer.Stop();
        EltaVo.Daemon.CloudUplinkClient.Instance.Stop();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Used by the tray icon's double click and menu; Show alone leaves a minimized window
    /// minimized, so the state is reset before activating.
    /// </summary>
    public void RestoreFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        Topmost = true;  // Brief topmost push to ensure it surfaces
        Topmost = false;
        Focus();
    }

    private void SetupTrayIcon()
    {
        try
        {
            // A failure while loading the icon resource throws before the assignment, leaving
            // _notifyIcon null; later code checks for null before using it.
            _notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = new System.Drawing.Icon(
                    System.Windows.Application.GetResourceStream(
                        new Uri("pack://application:,,,/Images/BRAVANIA.ico")).Stream),
                Visible = true,
                Text = "TELROVEL-GSM Command Center"
            };

            _notifyIcon.DoubleClick += (s, e) => RestoreFromTray();

            var contextMenu = new System.Windows.Forms.ContextMenuStrip();
            contextMenu.Items.Add("Open Command Center", null, (s, e) => RestoreFromTray());
            contextMenu.Items.Add("Open Web Dashboard", null, (s, e) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo(AppConfig.GetDashboardLaunchUrl()) { UseShellExecute = true });
                }
                catch { }
            });
            // The text "-" makes the menu strip add a separator line.
            contextMenu.Items.Add("-");
            contextMenu.Items.Add("Exit TELROVEL-GSM", null, async (s, e) =>
            {
                await ShutdownGracefullyAsync();
            });

            _notifyIcon.ContextMenuStrip = contextMenu;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[DashboardWindow] SetupTrayIcon exception: {ex}");
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Hide-to-tray branch: the close is cancelled, the window hidden and a 2500 ms balloon
        // shown; nothing is stopped, so servers keep running.
        if (AppConfig.MinimizeToTray && !_isExplicitExit)
        {
            // Minimize to tray instead of closing
            e.Cancel = true;
            Hide();
            _notifyIcon?.ShowBalloonTip(2500, "TELROVEL-GSM", "TELROVEL-GSM is running in the background. Dedicated game servers stay active.", System.Windows.Forms.ToolTipIcon.Info);
        }
        else
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }
            // Full close: stop servers and bots before shutting down
            if (!_shutdownStarted)
            {
                // The first full close is cancelled and handed to the asynchronous shutdown, which
                // ends the application itself; once _shutdownStarted is true, a close passes
                // through to base.OnClosing.
                e.Cancel = true;
                _ = ShutdownGracefullyAsync();
            }
            else
            {
                base.OnClosing(e);
            }
        }
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// From minimized the toggle goes to maximized, since only a maximized window returns to
    /// normal.
    /// </summary>
    private void OnMaximizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void NavigationViewItem_WebUI_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler. Unlike the tray menu
            // item, which swallows errors, a failure here is shown to the user in a dialog.
            Process.Start(new ProcessStartInfo(AppConfig.GetDashboardLaunchUrl()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppDialog.Show("Could not open browser: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
