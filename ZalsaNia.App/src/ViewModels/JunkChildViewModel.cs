using CommunityToolkit.Mvvm.ComponentModel;
using ZalsaNia.Core.Junk;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// One expandable piece of a <see cref="JunkItemViewModel"/> — a cache folder inside a browser, a
/// logs directory inside a game launcher, and so on. Selection is per-child. Locked children stay
/// visible with the reason they were skipped.
/// </summary>
public sealed partial class JunkChildViewModel : ObservableObject
{
    public JunkChildViewModel(JunkChild child)
    {
        Item = child;
        Name = child.Name;
        Path = child.Path;
        IsDirectory = child.IsDirectory;
        SizeDisplay = ByteSizeFormatter.Format(child.SizeBytes);
        // Every child starts ticked, and that includes locked ones.
        IsSelected = true;
    }

    public JunkChild Item { get; }

    public string Name { get; }

    public string Path { get; }

    public bool IsDirectory { get; }

    public long SizeBytes => Item.SizeBytes;

    public string SizeDisplay { get; }

    /// <summary>
    /// Why this child can't be removed right now, or null when it can.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocked))]
    [NotifyPropertyChangedFor(nameof(LockPill))]
    public partial string? LockReason { get; set; }

    /// <summary>
    /// An empty reason counts as not locked, the same as null.
    /// </summary>
    public bool IsLocked => !String.IsNullOrEmpty(LockReason);

    /// <summary>
    /// This is empty for an unlocked child, so there is no pill text to show.
    /// </summary>
    public string LockPill => IsLocked ? "skipped · " + LockReason : "";

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
