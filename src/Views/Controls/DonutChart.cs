/*
 * Draws a ring chart by hand in OnRender. Each DonutSlice pairs a Value with a Brush. DonutChart
 * fits a ring to the smaller of its width and height, strokes a full track circle, then strokes
 * each positive slice as an arc whose sweep is its share of the total. All four dependency
 * properties are registered with AffectsRender, so assigning any of them redraws. Arc turns a
 * start angle and sweep into a frozen PathGeometry from two points that OnCircle computes, and
 * ArcPen gives flat caps so each band ends exactly at its angle.
 */
using System.Windows;
using System.Windows.Media;

namespace WinRepairSuite.Views.Controls;

/// <summary>One segment of a DonutChart. <see cref="Value"/> is the proportion in
/// the same units as the sum (so 100/200/300 and 0.1/0.2/0.3 both give a 1/6,
/// 1/3, 1/2 split). <see cref="Brush"/> is what's stroked.</summary>
public sealed class DonutSlice
{
    /// <summary>
    /// Zero or negative values are dropped before drawing and take no share of the ring.
    /// </summary>
    public double Value { get; init; }

    public Brush Brush { get; init; } = Brushes.Gray;
}

/// <summary>Minimal WPF donut-chart control. No NuGet — built directly on top of
/// <see cref="FrameworkElement"/> with hand-drawn arc segments. Slices sit on a
/// faint track ring at <see cref="TrackBrush"/> with a small gap between each
/// segment so the palette reads as discrete bands rather than a blur.</summary>
public class DonutChart : FrameworkElement
{
/// <summary>
/// A redraw follows a new assignment of this property; OnRender reads the sequence on each pass,
/// but nothing here watches the collection for in-place changes.
/// </summary>
public static readonly DependencyProperty SlicesProperty =
DependencyProperty.Register(nameof(Slices), typeof(IEnumerable<DonutSlice>), typeof(DonutChart),
new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

public static readonly DependencyProperty ThicknessProperty =
DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(DonutChart),
new FrameworkPropertyMetadata(14d, FrameworkPropertyMetadataOptions.AffectsRender));

public static readonly DependencyProperty TrackBrushProperty =
DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(DonutChart),
new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
FrameworkPropertyMetadataOptions.AffectsRender));

public static readonly DependencyProperty GapDegreesProperty =
DependencyProperty.Register(nameof(GapDegrees), typeof(double), typeof(DonutChart),
new FrameworkPropertyMetadata(2d, FrameworkPropertyMetadataOptions.AffectsRender));

public IEnumerable<DonutSlice>? Slices
{
get => (IEnumerable<DonutSlice>?)GetValue(SlicesProperty);
set => SetValue(SlicesProperty, value);
}

/// <summary>Stroke thickness in DIPs of the ring.</summary>
public double Thickness
{
get => (double)GetValue(ThicknessProperty);
set => SetValue(ThicknessProperty, value);
}

/// <summary>Brush for the un-coloured background ring. Faint by default — adapts
/// against the page's translucent card.</summary>
public Brush TrackBrush
{
get => (Brush)GetValue(TrackBrushProperty);
set => SetValue(TrackBrushProperty, value);
}

/// <summary>Angular gap (in degrees) between adjacent slices. Negative values
/// count as zero.</summary>
public double GapDegrees
{
get => (double)GetValue(GapDegreesProperty);
set => SetValue(GapDegreesProperty, value);
}

protected override void OnRender(DrawingContext dc)
{
double side = Math.Min(ActualWidth, ActualHeight);
if (side <= 0) return;
// Stroke width is clamped to between 1 and side/2 − 1. With side 80 and Thickness 14 it stays 14,
// with side 10 it becomes 4, and a negative Thickness becomes 1.
double inset = Math.Max(1, Math.Min(Thickness, side / 2 - 1));
// A pen straddles its path, so subtracting the full width keeps the outer edge inside the box.
// Side 80 and inset 14 give radius 33 and an outer edge at 40, which is side/2. Side 1 gives
// radius 0, so nothing is drawn.
double radius = (side - inset) / 2;
if (radius <= 0) return;
Point centre = new(ActualWidth / 2, ActualHeight / 2);

// Track ring under everything so the empty fraction of a half-loaded segment
// still reads as part of the ring rather than a gap.
Pen trackPen = new(TrackBrush, inset);
dc.DrawEllipse(null, trackPen, centre, radius, radius);

List<DonutSlice> live = [];
double sum = 0;
if (Slices is not null)
{
foreach (DonutSlice s in Slices)
{
// Filtering here guarantees sum is positive whenever live is non-empty.
if (s.Value <= 0) continue;
live.Add(s);
sum += s.Value;
}
}
if (sum <= 0 || live.Count == 0) return;

// Single full slice → draw a full ellipse (the arc geometry below requires
// non-degenerate sweep ranges).
if (live.Count == 1)
{
Pen fill = new(live[0].Brush, inset)
{
StartLineCap = PenLineCap.Flat,
EndLineCap = PenLineCap.Flat,
};
// No gap is applied for a lone slice, so it closes the ring without a seam.
dc.DrawEllipse(null, fill, centre, radius, radius);
return;
}

// Multiple slices: walk around in clockwise order starting from −90° (12 o'clock).
double gap = Math.Max(0, GapDegrees);
double startAngle = -90;
foreach (DonutSlice slice in live)
{
// With values 100, 200 and 300 and a gap of 2, the sweeps are 60, 120 and 180. The arcs start at
// −89, −29 and 91 with visible sweeps of 58, 118 and 178, leaving 2° of bare track between
// neighbours.
double sweep = slice.Value / sum * 360;
double visibleSweep = sweep - gap;
// A slice whose share is no larger than the gap is skipped, but startAngle still advances past it,
// so its span shows as bare track.
if (visibleSweep > 0.01)
{
dc.DrawGeometry(null, ArcPen(slice.Brush, inset),
Arc(centre, radius, startAngle + gap / 2, visibleSweep));
}
startAngle += sweep;
}
}

private static Pen ArcPen(Brush brush, double thickness)
=> new(brush, thickness) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };

private static Geometry Arc(Point centre, double radius, double startDeg, double sweepDeg)
{
Point start = OnCircle(centre, radius, startDeg);
Point end = OnCircle(centre, radius, startDeg + sweepDeg);
PathFigure figure = new()
{
StartPoint = start,
IsClosed = false,
IsFilled = false,
};
// Two points on a circle are joined by a short and a long arc; isLargeArc picks the long one when
// sweep exceeds 180, so a 200° slice is not drawn as its 160° complement.
figure.Segments.Add(new ArcSegment(
end,
new Size(radius, radius),
rotationAngle: 0,
isLargeArc: sweepDeg > 180,
sweepDirection: SweepDirection.Clockwise,
isStroked: true));
PathGeometry g = new();
g.Figures.Add(figure);
// Freezing makes the geometry unmodifiable, so WPF needs no change tracking for a shape rebuilt on
// every render.
g.Freeze();
return g;
}

/// <summary>
/// Angles grow clockwise on screen because WPF's Y axis points down. −90° maps to (centre.X,
/// centre.Y − radius), the top of the ring.
/// </summary>
private static Point OnCircle(Point centre, double radius, double degrees)
{
double rad = degrees * Math.PI / 180;
return new Point(
centre.X + radius * Math.Cos(rad),
centre.Y + radius * Math.Sin(rad));
}
}
