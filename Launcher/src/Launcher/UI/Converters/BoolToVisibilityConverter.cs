namespace Launcher.UI.Converters;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

[ValueConversion(typeof(bool), typeof(Visibility))]
public class BoolToVisibilityConverter : IValueConverter
{
    public static readonly BoolToVisibilityConverter Instance = new();

    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // Only a boolean true shows the element; false, null and non-bool values collapse it.
        return v is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
    {
        // Only Visible maps back to true; Hidden and Collapsed both give false.
        return v is Visibility vis && vis == Visibility.Visible;
    }
}
