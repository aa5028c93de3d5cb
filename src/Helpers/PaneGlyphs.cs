namespace WinRepairSuite.Helpers;

/// <summary>
/// The Segoe MDL2 Assets icon of each page, looked up by its sidebar label.
/// </summary>
public static class PaneGlyphs
{
    private const string Default = "\uE946"; // Info

    private static readonly Dictionary<string, string> Glyphs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Dashboard"] = "\uE80F",
        ["Broken Apps"] = "\uE90F",
        ["Sluggish Windows"] = "\uE9D9",
        ["Boot Repair"] = "\uE7E8",
        ["Startup Repair"] = "\uE777",
        ["Services Repair"] = "\uE713",
        ["Check Disk"] = "\uEDA2",
        ["Memory Test"] = "\uE950",
        ["Drivers"] = "\uE772",
        ["Secure Delete"] = "\uE74D",
        ["Slow Internet"] = "\uE774",
        ["Firewall Reset"] = "\uEA18",
        ["Temp Cleanup"] = "\uE75C",
        ["Cache Rebuild"] = "\uE72C",
        ["System Info"] = "\uE770",
        ["Read Me"] = "\uE736",
        ["About"] = "\uE946",
    };

    /// <summary>An unknown or null label gets the info icon.</summary>
    public static string ForPane(string? label)
        => label != null && Glyphs.TryGetValue(label, out var glyph) ? glyph : Default;
}
