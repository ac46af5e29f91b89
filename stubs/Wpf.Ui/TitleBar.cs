// Stand-in for WPF-UI 3.x: the title bar drawn inside a window whose content extends into the title bar.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Wpf.Ui.Controls
{
    /// <summary>
    /// Icon, title and minimize / maximize / close buttons acting on the window that holds the bar.
    /// Dragging the bar moves the window; a double click maximizes or restores it.
    /// </summary>
    public class TitleBar : ContentControl
    {
        private const string MaximizeGlyph = "\uE922";
        private const string RestoreGlyph = "\uE923";

        public static readonly DependencyProperty TitleProperty = Register(nameof(Title), typeof(string), null);
        public static readonly DependencyProperty IconProperty = Register(nameof(Icon), typeof(IconElement), null);
        public static readonly DependencyProperty ShowMinimizeProperty = Register(nameof(ShowMinimize), typeof(bool), true);
        public static readonly DependencyProperty ShowMaximizeProperty = Register(nameof(ShowMaximize), typeof(bool), true);
        public static readonly DependencyProperty ShowCloseProperty = Register(nameof(ShowClose), typeof(bool), true);
        public static readonly DependencyProperty CanMaximizeProperty = Register(nameof(CanMaximize), typeof(bool), true);

        private readonly ContentPresenter _icon = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly System.Windows.Controls.TextBlock _title = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly System.Windows.Controls.Button _minimize, _maximize, _close;
        private Window? _window;

        public TitleBar()
        {
            TextElement.SetFontSize(_icon, 16);
            var hover = new SolidColorBrush(Color.FromArgb(0x33, 0x80, 0x80, 0x80));
            _minimize = CaptionButton("\uE921", hover, () => _window!.WindowState = WindowState.Minimized);
            _maximize = CaptionButton(MaximizeGlyph, hover, ToggleMaximize);
            _close = CaptionButton("\uE8BB", new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)), () => _window!.Close());

            // Buttons from the right edge, the icon at the left, the title in the space between.
            var bar = new DockPanel { Background = Brushes.Transparent, MinHeight = 32 };
            foreach (UIElement child in new UIElement[] { _close, _maximize, _minimize })
            {
                DockPanel.SetDock(child, Dock.Right);
                bar.Children.Add(child);
            }
            bar.Children.Add(_icon);
            bar.Children.Add(_title);
            Content = bar;

            Loaded += (_, _) =>
            {
                if (_window == null && Window.GetWindow(this) is Window window)
                {
                    _window = window;
                    _window.StateChanged += (_, _) => Update();
                    Update();
                }
            };
        }

        public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public IconElement? Icon { get => (IconElement?)GetValue(IconProperty); set => SetValue(IconProperty, value); }
        public bool ShowMinimize { get => (bool)GetValue(ShowMinimizeProperty); set => SetValue(ShowMinimizeProperty, value); }
        public bool ShowMaximize { get => (bool)GetValue(ShowMaximizeProperty); set => SetValue(ShowMaximizeProperty, value); }
        public bool ShowClose { get => (bool)GetValue(ShowCloseProperty); set => SetValue(ShowCloseProperty, value); }
        public bool CanMaximize { get => (bool)GetValue(CanMaximizeProperty); set => SetValue(CanMaximizeProperty, value); }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (_window == null)
            {
                return;
            }
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
            }
            else if (e.ButtonState == MouseButtonState.Pressed)
            {
                _window.DragMove();
            }
        }

        private void ToggleMaximize()
        {
            if (_window != null && ShowMaximize && CanMaximize)
            {
                _window.WindowState = _window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }
        }

        private void Update()
        {
            _title.Text = Title;
            _icon.Content = Icon;
            _minimize.Visibility = ShowMinimize ? Visibility.Visible : Visibility.Collapsed;
            _maximize.Visibility = ShowMaximize && CanMaximize ? Visibility.Visible : Visibility.Collapsed;
            _close.Visibility = ShowClose ? Visibility.Visible : Visibility.Collapsed;
            _maximize.Content = _window?.WindowState == WindowState.Maximized ? RestoreGlyph : MaximizeGlyph;
        }

        private System.Windows.Controls.Button CaptionButton(string glyph, Brush hover, Action click)
        {
            var border = new FrameworkElementFactory(typeof(Border), "Bd");
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            var over = new Trigger { Property = IsMouseOverProperty, Value = true };
            over.Setters.Add(new Setter(Border.BackgroundProperty, hover, "Bd"));
            var template = new ControlTemplate(typeof(System.Windows.Controls.Button)) { VisualTree = border };
            template.Triggers.Add(over);

            var button = new System.Windows.Controls.Button
            {
                Content = glyph,
                Template = template,
                Width = 46,
                FontFamily = SymbolIcon.IconFont,
                FontSize = 10,
                Focusable = false
            };
            button.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
            button.Click += (_, _) => { if (_window != null) click(); };
            return button;
        }

        private static DependencyProperty Register(string name, Type type, object? defaultValue) =>
            DependencyProperty.Register(name, type, typeof(TitleBar),
                new PropertyMetadata(defaultValue, (d, _) => ((TitleBar)d).Update()));
    }
}
