/*
 * Two one-way WPF value converters, each shared through a static Instance for use in bindings: one
 * keeps progress values from going below zero, the other picks a brush for a patch note item type.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Launcher.UI.Models;

namespace Launcher.UI.Converters;

[ValueConversion(typeof(double), typeof(double))]
public class ProgressValueConverter : IValueConverter
{
    public static readonly ProgressValueConverter Instance = new();

    /// <summary>
    /// Negative doubles are clamped to zero, so -5 gives 0 and 42.5 passes through; any non-double
    /// input also gives 0.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is double d ? Math.Max(0, d) : 0d;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

[ValueConversion(typeof(PatchNoteItemType), typeof(Brush))]
public class PatchItemTypeToBrushConverter : IValueConverter
{
    public static readonly PatchItemTypeToBrushConverter Instance = new();

    /// <summary>
    /// Fix and Warning each get their own colour, while Feature and any other enum value fall to
    /// the default brush; non-enum input gives white.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is PatchNoteItemType type
            ? type switch
            {
                PatchNoteItemType.Fix     => new SolidColorBrush(Color.FromRgb(0x2E, 0xC4, 0xB6)),
                PatchNoteItemType.Warning => new SolidColorBrush(Color.FromRgb(0xF4, 0xA2, 0x61)),
                _                         => new SolidColorBrush(Color.FromRgb(0x00, 0xB4, 0xD8)),
            }
            : Brushes.White;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
