using System;
using System.Globalization;
using System.Windows.Data;

namespace WinRepairSuite.ViewConverters;

/// <summary>
/// Negates a bool; any other value passes through unchanged.
/// </summary>
public class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Null and non-bool values are returned untouched rather than negated.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool flag ? !flag : value;

    /// <summary>
    /// One-way only; binding back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
