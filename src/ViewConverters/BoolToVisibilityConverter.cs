/*
 * Maps true to Visible and null or any non-bool value to Collapsed, and maps back only Visible to
 * true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WinRepairSuite.ViewConverters;

/// <summary>
/// true -> Visible; anything else -> Collapsed.
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool flag && flag ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Hidden and Collapsed both convert back to false, as does any value that is not a Visibility.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility visibility ? visibility == Visibility.Visible : false;
}
