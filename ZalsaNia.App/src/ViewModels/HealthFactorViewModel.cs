using System.Windows.Media;

namespace ZalsaNia.App.ViewModels;

/// <summary>One bar under the health score: a 0-100 value, its colour and a line of detail.</summary>
public sealed class HealthFactorViewModel
{
    public HealthFactorViewModel(string label, Brush brush, double value, string detail)
    {
        Label = label;
        Brush = brush;
        Value = value;
        Detail = detail;
    }

    public string Label { get; }
    public Brush Brush { get; }
    public double Value { get; }
    public string Detail { get; }
}
