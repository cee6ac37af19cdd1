using System.Windows;
using System.Windows.Media;

namespace ZalsaNia.App.Controls;

/// <summary>
/// Arc geometry for ring charts. Angles are in degrees on screen: 0 is 3 o'clock, -90 is 12 o'clock,
/// and a positive sweep runs clockwise.
/// </summary>
public static class RingGauge
{
    /// <summary>
    /// An open arc on the circle around <paramref name="center"/>, to be stroked; the geometry is
    /// frozen so it can be drawn from any thread. A full turn draws nothing, since its start and
    /// end points coincide; the donut never asks for one, as it trims each arc to leave a gap.
    /// </summary>
    public static Geometry Arc(Point center, double radius, double startAngleDegrees, double sweepDegrees)
    {
        var figure = new PathFigure
        {
            StartPoint = PointOn(center, radius, startAngleDegrees),
            IsClosed = false,
            IsFilled = false,
        };
        // The large-arc flag picks the long way round once the sweep passes a half turn.
        figure.Segments.Add(new ArcSegment(
            PointOn(center, radius, startAngleDegrees + sweepDegrees),
            new Size(radius, radius), 0, sweepDegrees > 180, SweepDirection.Clockwise, true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }

    private static Point PointOn(Point center, double radius, double angleDegrees)
    {
        double radians = angleDegrees * Math.PI / 180;
        return new Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
    }
}
