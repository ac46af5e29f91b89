// Stand-in for WPF-UI 3.x: the resource dictionaries an app merges (ControlsDictionary is in ControlsDictionary.xaml).
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup
{
    /// <summary>
    /// The theme's brushes, light or dark. <see cref="ApplicationThemeManager.Apply"/> switches every
    /// instance, so styles that look these keys up by DynamicResource follow the theme.
    /// </summary>
    public class ThemesDictionary : ResourceDictionary
    {
        // Key, light colour, dark colour (ARGB).
        private static readonly (string Key, uint Light, uint Dark)[] Palette =
        {
            ("ApplicationBackgroundBrush", 0xFFF3F3F3, 0xFF202020),
            ("TextFillColorPrimaryBrush", 0xE4000000, 0xFFFFFFFF),
            ("TextFillColorSecondaryBrush", 0x9E000000, 0xC5FFFFFF),
            ("ControlFillColorDefaultBrush", 0xB3FFFFFF, 0x0FFFFFFF),
            ("ControlStrongFillColorDefaultBrush", 0x72000000, 0x8BFFFFFF),
            ("ControlElevationBorderBrush", 0x29000000, 0x18FFFFFF),
            ("CardBackgroundFillColorDefaultBrush", 0xB3FFFFFF, 0x0DFFFFFF),
            ("SubtleFillColorSecondaryBrush", 0x09000000, 0x0FFFFFFF),
            ("AccentFillColorDefaultBrush", 0xFF005FB8, 0xFF60CDFF),
            ("TextOnAccentFillColorPrimaryBrush", 0xFFFFFFFF, 0xFF000000),
            ("SystemFillColorCriticalBrush", 0xFFC42B1C, 0xFFC42B1C),
        };

        private static readonly List<WeakReference<ThemesDictionary>> Instances = new();

        private ApplicationTheme _theme;

        public ThemesDictionary()
        {
            Instances.Add(new WeakReference<ThemesDictionary>(this));
            Theme = ApplicationThemeManager.Current;
        }

        public ApplicationTheme Theme
        {
            get => _theme;
            set
            {
                _theme = value;
                foreach (var (key, light, dark) in Palette)
                {
                    uint argb = value == ApplicationTheme.Dark ? dark : light;
                    var color = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
                    // Recolouring the brush in place updates every user of it; a brush frozen by a style
                    // that took it as a static value is replaced instead.
                    if (this[key] is SolidColorBrush { IsFrozen: false } brush)
                    {
                        brush.Color = color;
                    }
                    else
                    {
                        this[key] = new SolidColorBrush(color);
                    }
                }
            }
        }

        internal static void ApplyToAll(ApplicationTheme theme)
        {
            Instances.RemoveAll(r => !r.TryGetTarget(out _));
            foreach (var reference in Instances)
            {
                if (reference.TryGetTarget(out var dictionary))
                {
                    dictionary.Theme = theme;
                }
            }
        }
    }

    /// <summary>Merged by DashboardWindow; it holds nothing.</summary>
    public class DataTemplatesDictionary : ResourceDictionary
    {
    }
}
