namespace ZalsaNia.App.ViewModels;

/// <summary>Row the presenter puts up for review.</summary>
public interface ICleanerRow
{
    /// <summary>
    /// Any row the cleaner screens list for review, whatever kind of item it stands for.
    /// </summary>
    string Title { get; }
    string Detail { get; }
    string SizeDisplay { get; }
    bool IsSelected { get; set; }
}
