// Stand-in for WPF-UI 3.x (not served by the package registry here): XAML namespace mapping,
// navigation interfaces, event types and the enums, each with only the values EltaVo uses.
using System;
using System.Windows;
using System.Windows.Markup;
using Wpf.Ui.Controls;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui
{
    /// <summary>Supplies the page instance a navigation target type resolves to.</summary>
    public interface IPageService
    {
        T? GetPage<T>() where T : class;

        FrameworkElement? GetPage(Type pageType);
    }

    /// <summary>A window that hosts a <see cref="INavigationView"/>.</summary>
    public interface INavigationWindow
    {
        INavigationView GetNavigation();

        bool Navigate(Type pageType);

        void SetServiceProvider(IServiceProvider serviceProvider);

        void SetPageService(IPageService pageService);

        void ShowWindow();

        void CloseWindow();
    }
}

namespace Wpf.Ui.Controls
{
    public interface INavigationView
    {
        bool Navigate(Type pageType, object? dataContext = null);
    }

    public interface INavigationViewItem
    {
        Type? TargetPageType { get; set; }
    }

    public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args)
        where TSender : DependencyObject
        where TArgs : RoutedEventArgs;

    public class NavigatedEventArgs : RoutedEventArgs
    {
        public NavigatedEventArgs(object page) => Page = page;

        /// <summary>The page now shown.</summary>
        public object Page { get; }
    }

    public enum ControlAppearance
    {
        Primary,
        Secondary,
        Danger
    }

    /// <summary>Values are the DWMWA_SYSTEMBACKDROP_TYPE values the window passes to DWM.</summary>
    public enum WindowBackdropType
    {
        None = 1,
        Mica = 2
    }

    /// <summary>Values are the DWMWA_WINDOW_CORNER_PREFERENCE values the window passes to DWM.</summary>
    public enum WindowCornerPreference
    {
        Round = 2
    }

    /// <summary>
    /// Values are the code points of the matching glyphs in the Segoe Fluent Icons / Segoe MDL2 Assets font.
    /// </summary>
    public enum SymbolRegular
    {
        Server20 = 0xE968,
        Home20 = 0xE80F,
        Wrench20 = 0xE90F,
        Settings20 = 0xE713,
        Apps20 = 0xE71D,
        Code20 = 0xE943,
        Chat20 = 0xE8BD,
        Plug20 = 0xE703,
        Globe20 = 0xE774,
        QuestionCircle20 = 0xE9CE,
        ErrorCircle24 = 0xE783,
        Warning24 = 0xE7BA,
        Edit24 = 0xE70F,
        QuestionCircle24 = 0xE9CE,
        CheckmarkCircle24 = 0xE930,
        Info24 = 0xE946
    }
}
