using System;
using System.Globalization;
using System.Windows.Data;
using WinRepairSuite.Models;

namespace WinRepairSuite.ViewConverters;

/// <summary>
/// Maps the app's <see cref="BootVerdict"/> onto the <see cref="CheckState"/> that
/// Final Verdict glyphs are styled against. Anything other than a known verdict
/// maps to <see cref="CheckState.Unknown"/> rather than <see cref="CheckState.Problem"/>.
/// </summary>
public class VerdictStateConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, a non-BootVerdict value and any unlisted BootVerdict member all give Unknown. Only
        // RecreateRecommended produces Problem.
        return value is BootVerdict verdict
            ? verdict switch
            {
                BootVerdict.Healthy => CheckState.Ok,
                BootVerdict.Advisory => CheckState.Warning,
                BootVerdict.RecreateRecommended => CheckState.Problem,
                _ => CheckState.Unknown,
            }
            : CheckState.Unknown;
    }

    /// <summary>
    /// One-way only; binding back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
