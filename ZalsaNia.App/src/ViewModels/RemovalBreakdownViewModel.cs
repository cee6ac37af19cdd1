/*
 * Computes, once in the constructor, a fixed summary of removal actions: each action is wrapped in
 * a LeftoverItemViewModel, counted by kind and by confidence, and totalled by size, then exposed
 * through a view grouped by kind. No property changes after construction, so a new list of actions
 * needs a new instance.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using ZalsaNia.Core;

namespace ZalsaNia.App.ViewModels;

/// <summary>Shared presentation for any view that shows a list of removal actions grouped by kind —
/// its own view over the items, so the caller's CollectionViewSource stays unaffected.</summary>
public sealed class RemovalBreakdownViewModel
{
    private readonly List<LeftoverItemViewModel> _items;

    public RemovalBreakdownViewModel(IReadOnlyList<RemovalAction> actions, string? subtitle = null)
    {
        Subtitle = subtitle
            ?? "Exactly what will be moved to the ZalsaNia quarantine — reversible, nothing is permanently deleted.";

        _items = actions.Select(a => new LeftoverItemViewModel(a)).ToList();
        // Only the kinds "Folder", "File" and "Registry" are counted; an item with any other kind
        // still counts toward the total size and the list.
        FolderCount = _items.Count(i => i.Kind == "Folder");
        FileCount = _items.Count(i => i.Kind == "File");
        RegistryCount = _items.Count(i => i.Kind == "Registry");
        TotalSizeDisplay = ByteSizeFormatter.Format(_items.Sum(i => i.SizeBytes));

        // Actions Exact, Exact, Low give ExactCount 2, HighCount 0 and LowCount 1, so HasHigh is
        // false.
        ExactCount = actions.Count(a => a.Confidence == Confidence.Exact);
        HighCount = actions.Count(a => a.Confidence == Confidence.High);
        LowCount = actions.Count(a => a.Confidence == Confidence.Low);

        ItemsView = CollectionViewSource.GetDefaultView(_items);
        // Each distinct Kind string becomes its own group in ItemsView.
        ItemsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(LeftoverItemViewModel.Kind)));
    }

    public string Subtitle { get; }
    public int FolderCount { get; }
    public int FileCount { get; }
    public int RegistryCount { get; }
    public string TotalSizeDisplay { get; }

    public int ExactCount { get; }
    public int HighCount { get; }
    public int LowCount { get; }
    public bool HasExact => ExactCount > 0;
    public bool HasHigh => HighCount > 0;
    public bool HasLow => LowCount > 0;

    public ICollectionView ItemsView { get; }
}
