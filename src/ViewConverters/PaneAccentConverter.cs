using System;
using System.Globalization;
using System.Windows.Data;
using WinRepairSuite.Helpers;

namespace WinRepairSuite.ViewConverters;

/// <summary>
/// Pane title -> one part of that pane's accent (see <see cref="PanePalette"/>).
/// The converter parameter picks the part; anything unrecognised yields the fill.
/// </summary>
public class PaneAccentConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-string value reaches ForPane as null.
        var accent = PanePalette.ForPane(value as string);

        // The parameter match is exact and case-sensitive; "border", null or any unlisted name
        // returns Fill.
        return (parameter as string) switch
        {
            "Border" => accent.Border,
            "Glyph" => accent.Glyph,
            "Icon" => accent.Icon,
            "Solid" => accent.Solid,
            "Wash" => accent.Wash,
            _ => accent.Fill,
        };
    }

    /// <summary>
    /// One-way only; binding back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
