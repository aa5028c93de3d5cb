/*
 * Converts a pane title into the glyph returned by PaneGlyphs.ForPane, one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using WinRepairSuite.Helpers;

namespace WinRepairSuite.ViewConverters;

/// <summary>
/// Pane title -> shell glyph (see <see cref="PaneGlyphs"/>).
/// </summary>
public class PaneGlyphConverter : IValueConverter
{
    /// <summary>
    /// A value that is not a string reaches ForPane as null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => PaneGlyphs.ForPane(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
