using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace Dravario.UI.Controls;

/// <summary>
/// Turns a pixel size into a grid row or column size; NaN sizes the row or column to its content.
/// </summary>
public class DoubleToGridLengthConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is double d && !double.IsNaN(d) ? new GridLength(d) : GridLength.Auto;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
