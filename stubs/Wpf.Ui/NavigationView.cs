// Stand-in for WPF-UI 3.x: the navigation pane with its page frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace Wpf.Ui.Controls
{
    /// <summary>
    /// A left pane of <see cref="MenuItems"/> with <see cref="FooterMenuItems"/> at its foot, and a frame
    /// showing the current page. Clicking an item with a <see cref="NavigationViewItem.TargetPageType"/>
    /// shows the page the <see cref="IPageService"/> returns for it; an item without one only raises Click.
    /// </summary>
    public class NavigationView : ContentControl, INavigationView
    {
        public static readonly DependencyProperty OpenPaneLengthProperty = DependencyProperty.Register(
            nameof(OpenPaneLength), typeof(double), typeof(NavigationView),
            new PropertyMetadata(320.0, (d, e) => ((NavigationView)d)._pane.Width = (double)e.NewValue));

        private readonly ItemsControl _menu = new();
        private readonly ItemsControl _footer = new();
        private readonly DockPanel _pane = new() { Width = 320, Margin = new Thickness(4) };
        private readonly Frame _frame = new() { NavigationUIVisibility = NavigationUIVisibility.Hidden, Focusable = false };
        private IPageService? _pageService;

        public NavigationView()
        {
            DockPanel.SetDock(_footer, Dock.Bottom);
            _pane.Children.Add(_footer);
            _pane.Children.Add(new ScrollViewer { Content = _menu, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var root = new DockPanel();
            DockPanel.SetDock(_pane, Dock.Left);
            root.Children.Add(_pane);
            root.Children.Add(_frame);
            Content = root;

            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClick));
            _frame.LoadCompleted += OnFrameLoadCompleted;
        }

        /// <summary>Raised once the frame shows the page navigated to.</summary>
        public event TypedEventHandler<NavigationView, NavigatedEventArgs>? Navigated;

        public IList MenuItems => _menu.Items;

        public IList FooterMenuItems => _footer.Items;

        public double OpenPaneLength { get => (double)GetValue(OpenPaneLengthProperty); set => SetValue(OpenPaneLengthProperty, value); }

        public INavigationViewItem? SelectedItem { get; private set; }

        public void SetPageService(IPageService pageService) => _pageService = pageService;

        /// <summary>
        /// Shows the page of <paramref name="pageType"/>, selecting the pane item that targets it (a page no
        /// item targets is still shown). Returns false when that page is already shown.
        /// </summary>
        public bool Navigate(Type pageType, object? dataContext = null)
        {
            var item = AllItems().FirstOrDefault(i => i.TargetPageType == pageType)
                ?? new NavigationViewItem { TargetPageType = pageType };
            return Navigate(item, dataContext);
        }

        private bool Navigate(NavigationViewItem item, object? dataContext)
        {
            var page = _pageService?.GetPage(item.TargetPageType!)
                ?? throw new InvalidOperationException($"_pageService.GetPage returned null for type {item.TargetPageType}.");
            if (dataContext != null)
            {
                page.DataContext = dataContext;
            }

            SelectedItem = item;
            foreach (var i in AllItems())
            {
                i.IsActive = i == item;
            }

            if (_frame.Content == page)
            {
                return false;
            }
            // The frame stops inherited values, so a page gets the theme's text colour directly.
            if (page.ReadLocalValue(TextElement.ForegroundProperty) == DependencyProperty.UnsetValue)
            {
                page.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorPrimaryBrush");
            }
            return _frame.Navigate(page);
        }

        private IEnumerable<NavigationViewItem> AllItems() =>
            _menu.Items.OfType<NavigationViewItem>().Concat(_footer.Items.OfType<NavigationViewItem>());

        private void OnItemClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is NavigationViewItem { TargetPageType: not null } item)
            {
                Navigate(item, null);
            }
        }

        private void OnFrameLoadCompleted(object sender, NavigationEventArgs e)
        {
            // Pages are switched only through the pane, so the frame keeps no back history.
            while (_frame.CanGoBack)
            {
                _frame.RemoveBackEntry();
            }
            Navigated?.Invoke(this, new NavigatedEventArgs(e.Content));
        }
    }

    public class NavigationViewItem : ButtonBase, INavigationViewItem
    {
        public static readonly DependencyProperty TargetPageTypeProperty = DependencyProperty.Register(
            nameof(TargetPageType), typeof(Type), typeof(NavigationViewItem));

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(IconElement), typeof(NavigationViewItem));

        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            nameof(IsActive), typeof(bool), typeof(NavigationViewItem), new PropertyMetadata(false));

        public Type? TargetPageType { get => (Type?)GetValue(TargetPageTypeProperty); set => SetValue(TargetPageTypeProperty, value); }
        public IconElement? Icon { get => (IconElement?)GetValue(IconProperty); set => SetValue(IconProperty, value); }

        /// <summary>True while this item's page is the one shown.</summary>
        public bool IsActive { get => (bool)GetValue(IsActiveProperty); internal set => SetValue(IsActiveProperty, value); }
    }
}
