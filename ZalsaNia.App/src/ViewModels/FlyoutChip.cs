namespace ZalsaNia.App.ViewModels;

/// <summary>
/// A count chip on the detection flyout. Variant doubles as the chip's style key: "Neutral" for
/// kinds of item, or a confidence name ("Exact", "High", "Low", "Shared").
/// </summary>
public sealed record FlyoutChip(string Variant, string Text);
