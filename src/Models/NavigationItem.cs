using System;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WinRepairSuite.Models;

public partial class NavigationItem : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public IsSelected property from this field that raises change
    /// notifications.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    // The page view, kept after it is first created.
    private UserControl? _cachedView;

    public bool IsSeparator { get; set; }
    public bool IsHeader { get; set; }

    // Factory for the page view; null for group headers.
    public Func<UserControl>? CreateView { get; set; }

    /// <summary>Creates the view on first use and returns the same instance afterwards.</summary>
    public UserControl? GetOrCreateView()
    {
        if (CreateView is null) return null; // Group header
        // Built once and reused, so the page keeps its state when the user navigates away and
        // back. If CreateView returns null, it is called again next time.
        return _cachedView ??= CreateView();
    }

    public string Icon { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    
    // Search keywords
    public string Keywords { get; set; } = string.Empty;
    
    // Tile colours
    public Brush TileBackground { get; set; } = new SolidColorBrush(Color.FromArgb(0x12, 0xff, 0xff, 0xff));
    public Brush TileBorder { get; set; } = new SolidColorBrush(Color.FromArgb(0x22, 0xff, 0xff, 0xff));
    public Brush TileForeground { get; set; } = Brushes.White;
    
    // Whether the page shows its own title
    public bool ShowPageTitle { get; set; } = true;
}
