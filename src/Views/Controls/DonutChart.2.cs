/*
 * Renders a ring chart directly in OnRender, with no templates. A DonutSlice couples a Value with
 * a Brush. DonutChart centres a ring sized to the lesser of its width and height, draws the full
 * track circle first, then strokes every slice with a positive value as an arc proportional to its
 * share of the sum. The four dependency properties all carry AffectsRender, so setting any one
 * triggers a redraw. Arc builds a frozen PathGeometry between two points from OnCircle, and
 * ArcPen's flat caps stop each band exactly at its angle.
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
    /// Only values above zero are drawn; the rest are ignored and add nothing to the total.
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
/// Replacing the sequence causes a redraw; edits made inside an already assigned collection are not
/// observed by this control.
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
// The width is kept between 1 and side/2 − 1. For example, side 60 with Thickness 14 keeps 14,
// side 6 gives 2, and Thickness 0 or below gives 1.
double inset = Math.Max(1, Math.Min(Thickness, side / 2 - 1));
// Since the stroke is centred on the path, removing one full width keeps the ring's outer edge at
// side/2. Side 60 and inset 14 give radius 23, and 23 + 7 = 30. Side 1 yields radius 0 and an
// early return.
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
// Because non-positive values never reach live, a non-empty live list always has a positive sum.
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
// The lone slice gets no gap, so the ring is closed all the way round.
dc.DrawEllipse(null, fill, centre, radius, radius);
return;
}

// Multiple slices: walk around in clockwise order starting from −90° (12 o'clock).
double gap = Math.Max(0, GapDegrees);
double startAngle = -90;
foreach (DonutSlice slice in live)
{
// Values of 1, 1 and 2 with a gap of 4 give sweeps of 90, 90 and 180. The arcs start at −88, 2 and
// 92, with visible sweeps of 86, 86 and 176.
double sweep = slice.Value / sum * 360;
double visibleSweep = sweep - gap;
// A slice no wider than the gap draws nothing, yet its sweep is still added to startAngle, leaving
// that span as bare track.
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
// An arc between two points is ambiguous; isLargeArc chooses the long route past 180°, so a 270°
// slice is not drawn as the 90° arc.
figure.Segments.Add(new ArcSegment(
end,
new Size(radius, radius),
rotationAngle: 0,
isLargeArc: sweepDeg > 180,
sweepDirection: SweepDirection.Clockwise,
isStroked: true));
PathGeometry g = new();
g.Figures.Add(figure);
// A frozen geometry can no longer change, which spares WPF change notification for geometry
// rebuilt each render.
g.Freeze();
return g;
}

/// <summary>
/// Screen Y increases downward, so increasing degrees move clockwise. 0° is the right edge, and
/// −90° is (centre.X, centre.Y − radius) at the top.
/// </summary>
private static Point OnCircle(Point centre, double radius, double degrees)
{
double rad = degrees * Math.PI / 180;
return new Point(
centre.X + radius * Math.Cos(rad),
centre.Y + radius * Math.Sin(rad));
}
}
