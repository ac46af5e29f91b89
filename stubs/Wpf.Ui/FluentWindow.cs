// Stand-in for WPF-UI 3.x: the window every EltaVo window derives from.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls
{
    /// <summary>
    /// A window in the theme's colours. With <see cref="ExtendsContentIntoTitleBar"/> the content fills the
    /// whole window (a <see cref="TitleBar"/> then draws the caption); the backdrop, dark frame and corners
    /// are asked of DWM, which ignores what the running Windows version does not support.
    /// </summary>
    public class FluentWindow : Window
    {
        private const string BackgroundKey = "ApplicationBackgroundBrush";

        public static readonly DependencyProperty WindowBackdropTypeProperty = DependencyProperty.Register(
            nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow),
            new PropertyMetadata(WindowBackdropType.None, (d, _) => ((FluentWindow)d).ApplyWindowAttributes()));

        public static readonly DependencyProperty WindowCornerPreferenceProperty = DependencyProperty.Register(
            nameof(WindowCornerPreference), typeof(WindowCornerPreference), typeof(FluentWindow),
            new PropertyMetadata(WindowCornerPreference.Round, (d, _) => ((FluentWindow)d).ApplyWindowAttributes()));

        public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
            nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
            new PropertyMetadata(false, (d, e) => ((FluentWindow)d).ExtendIntoTitleBar((bool)e.NewValue)));

        public FluentWindow()
        {
            // Values set in the window's own XAML replace these.
            SetResourceReference(BackgroundProperty, BackgroundKey);
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        }

        public WindowBackdropType WindowBackdropType { get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty); set => SetValue(WindowBackdropTypeProperty, value); }
        public WindowCornerPreference WindowCornerPreference { get => (WindowCornerPreference)GetValue(WindowCornerPreferenceProperty); set => SetValue(WindowCornerPreferenceProperty, value); }
        public bool ExtendsContentIntoTitleBar { get => (bool)GetValue(ExtendsContentIntoTitleBarProperty); set => SetValue(ExtendsContentIntoTitleBarProperty, value); }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyWindowAttributes();
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // A maximized window without a system frame reaches past the screen edges by the
            // resize border; the border keeps the content on screen.
            if (ExtendsContentIntoTitleBar)
            {
                BorderThickness = WindowState == WindowState.Maximized ? new Thickness(8) : new Thickness(0);
            }
        }

        private void ExtendIntoTitleBar(bool extend)
        {
            // CaptionHeight 0: dragging and the caption buttons are the TitleBar's job.
            WindowChrome.SetWindowChrome(this, extend
                ? new WindowChrome { CaptionHeight = 0, GlassFrameThickness = new Thickness(-1), UseAeroCaptionButtons = false }
                : null);
        }

        /// <summary>Passes the theme, corner and backdrop choices to DWM; called again when any of them changes.</summary>
        internal void ApplyWindowAttributes()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            int dark = ApplicationThemeManager.Current == ApplicationTheme.Dark ? 1 : 0;
            int corner = (int)WindowCornerPreference;
            int backdrop = (int)WindowBackdropType;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int));

            // The backdrop shows only through a transparent client area, which needs the frame
            // extended over it (ExtendsContentIntoTitleBar) and Windows 11 22H2 or later.
            bool showBackdrop = Environment.OSVersion.Version.Build >= 22621
                && DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, sizeof(int)) == 0
                && WindowBackdropType != WindowBackdropType.None
                && ExtendsContentIntoTitleBar;
            if (showBackdrop)
            {
                HwndSource.FromHwnd(hwnd).CompositionTarget.BackgroundColor = Colors.Transparent;
                Background = Brushes.Transparent;
            }
            else if (Background == Brushes.Transparent)
            {
                SetResourceReference(BackgroundProperty, BackgroundKey);
            }
        }

        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    }
}
