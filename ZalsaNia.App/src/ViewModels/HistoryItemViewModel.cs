/*
 * Wraps one browser-profile history item as a checkbox row. The size text is formatted once at
 * construction. Group joins browser and profile as "Browser · Profile" to serve as the tree key.
 * Title and Detail map category and path onto the shared row shape. IsSelected raises no change
 * notification.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.Core.History;

namespace ZalsaNia.App.ViewModels;

/// <summary>One browser profile's history artifact, wrapped for the checkbox tree.</summary>
public sealed class HistoryItemViewModel : ICleanerRow
{
    public HistoryItemViewModel(HistoryItem item)
    {
        Item = item;
        SizeDisplay = ByteSizeFormatter.Format(item.SizeBytes);
    }

    public HistoryItem Item { get; }
    public string Browser => Item.Browser;
    public string Profile => Item.Profile;
    public string Category => Item.Category;
    public string Path => Item.Path;
    public string SizeDisplay { get; }
    public long SizeBytes => Item.SizeBytes;
    public string Group => Browser + " · " + Profile;
    public string Title => Category;
    public string Detail => Path;
    public bool IsSelected { get; set; }
}
