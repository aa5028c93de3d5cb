using System.Windows.Media;

namespace WinRepairSuite.Helpers;

/// <summary>
/// The brushes of one accent colour: the solid colour and translucent and lighter shades of it.
/// </summary>
public sealed class PaneAccent
{
    public PaneAccent(byte r, byte g, byte b)
    {
        Solid = Make(0xFF, r, g, b);
        Glyph = Solid;
        Fill = Make(0x26, r, g, b);
        Border = Make(0x59, r, g, b);
        Wash = Make(0x12, r, g, b);
        // A lighter tint reads better on the dark sidebar tiles.
        Icon = Make(0xFF, Lighten(r), Lighten(g), Lighten(b));
    }

    public Brush Fill { get; }
    public Brush Border { get; }
    public Brush Glyph { get; }
    public Brush Icon { get; }
    public Brush Solid { get; }
    public Brush Wash { get; }

    private static byte Lighten(byte c) => (byte)(c + (255 - c) * 2 / 5);

    private static Brush Make(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// One accent colour per sidebar group, looked up by page label.
/// </summary>
public static class PanePalette
{
    public static PaneAccent Green { get; } = new(0x22, 0xC5, 0x5E);
    public static PaneAccent Amber { get; } = new(0xF5, 0x9E, 0x0B);
    public static PaneAccent Rose { get; } = new(0xF4, 0x3F, 0x5E);
    public static PaneAccent Slate { get; } = new(0x94, 0xA3, 0xB8);
    private static readonly PaneAccent Blue = new(0x3B, 0x82, 0xF6);
    private static readonly PaneAccent Violet = new(0x8B, 0x5C, 0xF6);
    private static readonly PaneAccent Cyan = new(0x06, 0xB6, 0xD4);

    private static readonly Dictionary<string, PaneAccent> Accents = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Dashboard"] = Blue,
        ["Broken Apps"] = Violet,
        ["Sluggish Windows"] = Violet,
        ["Boot Repair"] = Violet,
        ["Startup Repair"] = Violet,
        ["Services Repair"] = Violet,
        ["Check Disk"] = Amber,
        ["Memory Test"] = Amber,
        ["Drivers"] = Amber,
        ["Secure Delete"] = Amber,
        ["Slow Internet"] = Cyan,
        ["Firewall Reset"] = Cyan,
        ["Temp Cleanup"] = Cyan,
        ["Cache Rebuild"] = Cyan,
        ["System Info"] = Green,
        ["Read Me"] = Green,
        ["About"] = Green,
    };

    /// <summary>An unknown or null label gets the neutral Slate.</summary>
    public static PaneAccent ForPane(string? label)
        => label != null && Accents.TryGetValue(label, out var accent) ? accent : Slate;
}
