/*
 * Binding converters for the UI: booleans become install-button text, an inverted flag or a WPF-UI
 * ControlAppearance, and strings become a Visibility. Each is one-way because every ConvertBack
 * throws NotSupportedException. The boolean converters unbox the value directly, so a null or
 * non-bool binding value throws.
 */
namespace EltaVo.Converters;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Wpf.Ui.Controls;

public class BooleanToInstallTextConverter : IValueConverter
{
    /// <summary>
    /// False yields "Download &amp; Install" and true yields "Installed".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(bool)value ? "Download & Install" : "Installed";
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(bool)value;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public class BooleanToAppearanceConverter : IValueConverter
{
    /// <summary>
    /// True maps to Secondary and false maps to Primary.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (bool)value ? ControlAppearance.Secondary : ControlAppearance.Primary;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Collapses an element when its string binding is null or empty.</summary>
public class StringToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Because of the "as string" cast, a non-string value is treated like null and also collapses
    /// the element.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
