/*
 * One chart segment: a numeric value and the brush that fills it.
 */
using System.Windows.Media;

namespace ZalsaNia.App.Controls
{
    public interface IDonutSegment
    {
        double Value { get; }
        Brush Color { get; }
    }
}
