using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalsaNia.Core;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// The leftover review: every action of a leftover plan as a tickable row, read back as the
/// approved actions once the user confirms. The PreSelect settings say which confidence levels
/// start out ticked; Shared items are shown but cannot be ticked.
/// </summary>
public sealed partial class LeftoverReviewViewModel : ObservableObject
{
    public LeftoverReviewViewModel(RemovalPlan leftovers, IAppSettings settings)
    {
        Items = Rows(leftovers.Actions);
        foreach (var row in Items)
        {
            row.IsSelected = row.CanSelect && row.Action.Confidence switch
            {
                Confidence.Exact => settings.PreSelectExact,
                Confidence.High => settings.PreSelectHigh,
                Confidence.Low => settings.PreSelectLow,
                _ => false,
            };
            row.PropertyChanged += OnRowChanged;
        }
        SelectedCount = CountSelected();
    }

    public IReadOnlyList<LeftoverItemViewModel> Items { get; }

    [ObservableProperty]
    public partial int SelectedCount { get; set; }

    /// <summary>The actions of the ticked rows; empty when the user unticked everything.</summary>
    public IReadOnlyList<RemovalAction> SelectedActions =>
        Items.Where(i => i.IsSelected && i.CanSelect).SelectMany(i => i.Actions).ToList();

    /// <summary>
    /// One row per file or folder; the registry values of one key at one confidence share a row,
    /// so a program's settings key reads as a single item with a count. Rows keep the plan's order.
    /// </summary>
    public static IReadOnlyList<LeftoverItemViewModel> Rows(IEnumerable<RemovalAction> actions)
    {
        var groups = new List<List<RemovalAction>>();
        var byKey = new Dictionary<(RegistryHive, string, Confidence), List<RemovalAction>>();
        foreach (var action in actions)
        {
            if (action is RegistryRemoval registry)
            {
                // Registry key paths are case-insensitive, so the key is compared upper-cased.
                var key = (registry.Target.Hive, registry.Target.KeyPath.ToUpperInvariant(), registry.Confidence);
                if (byKey.TryGetValue(key, out var group))
                {
                    group.Add(action);
                    continue;
                }
                byKey[key] = group = [];
                group.Add(action);
                groups.Add(group);
                continue;
            }
            groups.Add([action]);
        }
        return groups.Select(g => new LeftoverItemViewModel(g)).ToList();
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LeftoverItemViewModel.IsSelected))
            SelectedCount = CountSelected();
    }

    private int CountSelected() => Items.Where(i => i.IsSelected && i.CanSelect).Sum(i => i.Count);
}
