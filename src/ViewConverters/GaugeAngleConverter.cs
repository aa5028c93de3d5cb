using System;
using System.Globalization;
using System.Windows.Data;

namespace WinRepairSuite.ViewConverters;

/// <summary>
/// Maps a 0–100 percentage onto the 0–180° sweep of a half-circle gauge.
/// </summary>
public class GaugeAngleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any other type, such as null, a string, long or decimal, reads as 0%, an empty gauge.
        double percent = value switch
        {
            int i => i,
            double d => d,
            float f => f,
            _ => 0d,
        };

        // Out-of-range input pins to the ends: 50 gives 90°, 150 gives 180°, -5 gives 0°.
        return Math.Clamp(percent, 0d, 100d) * 1.8d; // 180° half-circle sweep
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
