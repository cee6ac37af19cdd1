/*
 * Turns one removal action, or a group of them, into a selectable leftover row. The first action
 * sets the kind, target, confidence, reason and default selection, while the size adds up every
 * file removal in the group. Registry groups show their key with an entry count instead of a
 * single value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalsaNia.Core;

namespace ZalsaNia.App.ViewModels;

public sealed partial class LeftoverItemViewModel : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public IReadOnlyList<RemovalAction> Actions { get; }
    /// <summary>
    /// The list must hold at least one action, because both this property and the constructor index
    /// the first element.
    /// </summary>
    public RemovalAction Action => Actions[0];
    public int Count => Actions.Count;
    public bool IsAutoRemovable { get; }
    public string Kind { get; }
    public string Target { get; }
    public string Confidence { get; }
    public string Reason { get; }
    public long SizeBytes { get; }
    public string SizeDisplay { get; }
    public bool CanSelect { get; }

    public LeftoverItemViewModel(RemovalAction action) : this([action])
    {
    }

    public LeftoverItemViewModel(IReadOnlyList<RemovalAction> actions)
    {
        Actions = actions;
        var first = actions[0];
        Confidence = first.Confidence.ToString();
        Reason = first.Reason;
        // Shared components are protected, so they cannot be selected.
        CanSelect = first.Confidence != ZalsaNia.Core.Confidence.Shared;
        IsAutoRemovable = first.IsAutoRemovable;
        // Auto-removable actions start out selected and all others start unselected.
        IsSelected = first.IsAutoRemovable;

        (Kind, var target) = first switch
        {
            FileRemoval file => (file.Target.IsDirectory ? "Folder" : "File", file.Target.FullPath),
            RegistryRemoval reg => ("Registry", Format(reg.Target)),
            _ => ("Item", first.Reason)
        };
        // Several registry actions collapse into one key line, so four values under one key read
        // as that key followed by "(4 entries)".
        Target = Count > 1 && first is RegistryRemoval r
            ? $"{r.Target.Hive}\\{r.Target.KeyPath}  ({Count} entries)"
            : target;

        // Only file removals carry a size, so a registry-only row adds up to zero.
        SizeBytes = actions.OfType<FileRemoval>().Sum(f => f.Target.SizeBytes);
        // A zero total shows a dash instead of a formatted size.
        SizeDisplay = SizeBytes > 0 ? ByteSizeFormatter.Format(SizeBytes) : "—";
    }

    /// <summary>
    /// The value name is appended only when present, so a whole key and one of its values get
    /// different paths.
    /// </summary>
    private static string Format(RegistryEntry entry)
        => entry.ValueName is null
            ? $"{entry.Hive}\\{entry.KeyPath}"
            : $"{entry.Hive}\\{entry.KeyPath}\\{entry.ValueName}";
}
