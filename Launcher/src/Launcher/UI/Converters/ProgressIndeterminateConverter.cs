/*
 * Switches a progress bar to indeterminate when the bound progress value is negative, so a
 * negative percent acts as an unknown-progress signal.
 */
namespace Launcher.UI.Converters;

using System.Globalization;
using System.Windows.Data;

[ValueConversion(typeof(double), typeof(bool))]

public class ProgressIndeterminateConverter : IValueConverter
{
    public static readonly ProgressIndeterminateConverter Instance = new();

    public object Convert(object value, System.Type targetType,
        object parameter, CultureInfo culture)
    {
        // Non-double values, including a boxed int, give false.
        return value is double v && v < 0;
    }

    public object ConvertBack(object value, System.Type targetType,
        object parameter, CultureInfo culture)
    {
        // One-way only: writes back from the target are ignored.
        return Binding.DoNothing;
    }
}
