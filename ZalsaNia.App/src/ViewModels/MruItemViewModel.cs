using ZalsaNia.Core.Mru;

namespace ZalsaNia.App.ViewModels;

/// <summary>One recent-file-history item as a selectable cleaner row.</summary>
public sealed class MruItemViewModel : ICleanerRow
{
    /// <summary>The group is the heading the item is listed under (Explorer or Office).</summary>
    public MruItemViewModel(MruItem item, string group)
    {
        Item = item;
        Group = group;
    }

    /// <summary>
    /// Category, path and count are read through from this item on every access, not copied.
    /// </summary>
    public MruItem Item { get; }
    public string Category => Item.Category;
    public string KeyPath => Item.KeyPath;
    public int EntryCount => Item.EntryCount;
    public string Group { get; }
    public string Title => Category;
    public string Detail => KeyPath;
    /// <summary>
    /// Singular only at exactly one: 1 gives "1 entry", 0 gives "0 entries".
    /// </summary>
    public string SizeDisplay => $"{EntryCount} {(EntryCount == 1 ? "entry" : "entries")}";
    public bool IsSelected { get; set; }
}
