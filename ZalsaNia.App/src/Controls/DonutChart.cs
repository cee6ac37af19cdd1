using System.Windows;
using System.Windows.Media;

namespace ZalsaNia.App.Controls;

/// <summary>
/// Donut chart: one colored arc per segment, each proportional to its value with a small
/// uncolored gap between, so the gaps reveal the <see cref="Track"/> behind the ring.
/// Arcs come from <see cref="RingGauge"/> and start at 12 o'clock.
/// Theme-agnostic: segments carry their own colors.
/// </summary>
public sealed class DonutChart : FrameworkElement
{
    public static readonly DependencyProperty SegmentsProperty =
        DependencyProperty.Register(nameof(Segments), typeof(System.Collections.IEnumerable),
            typeof(DonutChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(DonutChart),
            new FrameworkPropertyMetadata(14.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackProperty =
        DependencyProperty.Register(nameof(Track), typeof(Brush), typeof(DonutChart),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public System.Collections.IEnumerable Segments { get => (System.Collections.IEnumerable)GetValue(SegmentsProperty); set => SetValue(SegmentsProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
    public Brush Track { get => (Brush)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        // The ring is sized by the shorter side, so it stays circular and centred in a non-square
        // box.
        double size = Math.Min(ActualWidth, ActualHeight);
        // A box no larger than the stroke leaves no room for a ring, and the radius below would be
        // zero or negative.
        if (size <= Thickness) return;

        Point center = new Point(ActualWidth / 2, ActualHeight / 2);
        // The pen is centred on the path, so insetting by half the thickness keeps the stroke
        // inside the box; e.g. size 100, thickness 14 gives radius 43.
        double radius = (size - Thickness) / 2;

        dc.DrawEllipse(null, new Pen(Track, Thickness), center, radius, radius);

        // Non-segment items and non-positive values are dropped, so they take no share of the
        // circle.
        List<IDonutSegment> active = Segments?.OfType<IDonutSegment>().Where(s => s.Value > 0).ToList() ?? [];
        if (active.Count == 0) return;
        double total = active.Sum(s => s.Value);
        if (total <= 0) return;

        double angle = -90; // start at 12 o'clock
        foreach (IDonutSegment s in active)
        {
            // For example, values 1 and 3 sweep 90 and 270 degrees, which are drawn as 87 and 267.
            double sweep = s.Value / total * 360.0;
            // Each arc is trimmed by 3 degrees to leave the gap; a segment whose share is 3
            // degrees or less draws nothing but still advances the angle.
            double drawn = Math.Max(0, sweep - 3.0);
            if (drawn > 0)
                dc.DrawGeometry(null, new Pen(s.Color, Thickness), RingGauge.Arc(center, radius, angle, drawn));
            angle += sweep;
        }
    }
}
