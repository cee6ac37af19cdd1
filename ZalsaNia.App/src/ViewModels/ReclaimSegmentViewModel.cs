using System.Windows.Media;
using ZalsaNia.App.Controls;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// One source of reclaimable space on the dashboard: a donut slice sized by its bytes, and the
/// shell screen (a <see cref="ShellViewModel"/> navigate id such as "cleanup:junk") that cleans it.
/// </summary>
public sealed class ReclaimSegmentViewModel : IDonutSegment
{
    public ReclaimSegmentViewModel(string label, Brush color, long bytes, string navigateId)
    {
        Label = label;
        Color = color;
        Bytes = bytes;
        NavigateId = navigateId;
    }

    public string Label { get; }
    public Brush Color { get; }
    public long Bytes { get; }
    public string NavigateId { get; }

    /// <summary>The slice's share of the donut is its share of the bytes.</summary>
    public double Value => Bytes;
}
