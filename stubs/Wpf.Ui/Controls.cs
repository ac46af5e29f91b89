// Stand-in for WPF-UI 3.x: the simple controls. Their looks come from the styles in ControlsDictionary.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls
{
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Secondary));

        public ControlAppearance Appearance { get => (ControlAppearance)GetValue(AppearanceProperty); set => SetValue(AppearanceProperty, value); }
    }

    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
            nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(string.Empty));

        /// <summary>Shown while the box is empty.</summary>
        public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }
    }

    public class TextBlock : System.Windows.Controls.TextBlock
    {
    }

    /// <summary>
    /// WPF's PasswordBox is sealed, so this one wraps it and passes <see cref="Password"/> through.
    /// </summary>
    public class PasswordBox : ContentControl
    {
        private readonly System.Windows.Controls.PasswordBox _box = new();

        public PasswordBox()
        {
            Focusable = false;
            IsTabStop = false;
            Content = _box;
        }

        public string Password { get => _box.Password; set => _box.Password = value; }
    }

    public class ListView : System.Windows.Controls.ListView
    {
    }

    public class ToggleSwitch : System.Windows.Controls.Primitives.ToggleButton
    {
    }

    public class Card : ContentControl
    {
    }

    public class SnackbarPresenter : ContentPresenter
    {
    }

    /// <summary>Base of the icons: a single drawn child that takes the icon's foreground.</summary>
    public abstract class IconElement : FrameworkElement
    {
        public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
            typeof(IconElement), new FrameworkPropertyMetadata(SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits));

        private UIElement? _child;

        public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

        protected void SetChild(UIElement child)
        {
            if (_child != null)
            {
                RemoveVisualChild(_child);
            }
            _child = child;
            AddVisualChild(child);
            InvalidateMeasure();
        }

        protected override int VisualChildrenCount => _child == null ? 0 : 1;

        protected override Visual GetVisualChild(int index) => _child!;

        protected override Size MeasureOverride(Size availableSize)
        {
            _child?.Measure(availableSize);
            return _child?.DesiredSize ?? default;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _child?.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }

    /// <summary>Draws <see cref="Symbol"/> as a glyph of the system icon font.</summary>
    public class SymbolIcon : IconElement
    {
        internal static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

        public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
            nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.Info24, (d, e) => ((SymbolIcon)d)._glyph.Text = Glyph((SymbolRegular)e.NewValue)));

        public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(
            typeof(SymbolIcon), new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.Inherits));

        private readonly System.Windows.Controls.TextBlock _glyph = new() { FontFamily = IconFont, Text = Glyph(SymbolRegular.Info24) };

        public SymbolIcon()
        {
            SetChild(_glyph);
        }

        public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

        private static string Glyph(SymbolRegular symbol) => ((char)(int)symbol).ToString();
    }
}
