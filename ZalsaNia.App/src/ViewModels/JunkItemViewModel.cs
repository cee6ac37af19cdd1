using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalsaNia.Core.Junk;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// One catalogue category rendered as a checklist row, with an expander for the folders it is
/// made of. Selection is tri-state and lives on the children: the parent's box reflects them and
/// drives them the moment the user clicks it.
/// </summary>
public sealed partial class JunkItemViewModel : ObservableObject, ICleanerRow
{
    public JunkItemViewModel(JunkItem item)
    {
        Item = item;

        Children = new List<JunkChildViewModel>(item.Children.Select(c =>
        {
            var vm = new JunkChildViewModel(c);
            // The parent listens to each child so its tri-state box and size total follow
            // individual ticks.
            vm.PropertyChanged += OnChildChanged;
            return vm;
        }));
    }

    public JunkItem Item { get; }

    public string Category => Item.Category;

    /// <summary>Only the folders still selected count — unchecking one takes its size out.</summary>
    public long SelectedSizeBytes => Children.Where(c => c.IsSelected).Sum(c => c.SizeBytes);

    public string SizeDisplay => ByteSizeFormatter.Format(SelectedSizeBytes);

    public IReadOnlyList<JunkChildViewModel> Children { get; }

    public int ChildCount => Children.Count;

    /// <summary>The item's name as shown on the row.</summary>
    public string Title => Item.Name;

    /// <summary>The item's folder.</summary>
    public string Detail => Item.Path;

    /// <summary>
    /// Only the children that are ticked.
    /// </summary>
    public ImmutableArray<JunkChild> SelectedChildren =>
        ImmutableCollectionsMarshal.AsImmutableArray(
            Children.Where(c => c.IsSelected).Select(c => c.Item).ToArray());

    public bool IsSelected
    {
        // With no children the row reads as unticked rather than vacuously all-ticked.
        get => Children.Count > 0 && Children.All(c => c.IsSelected);
        set
        {
            foreach (var child in Children)
                child.IsSelected = value;
        }
    }

    public bool? SelectionState
    {
        get
        {
            var ticked = Children.Count(c => c.IsSelected);
            // None ticked gives false, all ticked gives true, and a mix gives null
            // (indeterminate). A row with no children reads false.
            return ticked == 0 ? false
                : ticked == Children.Count ? true
                : null;
        }
        set
        {
            // Indeterminate leaves the children as they are.
            if (value is null)
                return;

            // Each child change raises OnChildChanged, so the parent notifications fire once per
            // child.
            foreach (var child in Children)
                child.IsSelected = value.Value;
        }
    }

    private void OnChildChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection changes alter the parent's derived values. Lock-reason changes are
        // ignored.
        if (e.PropertyName != nameof(JunkChildViewModel.IsSelected))
            return;

        // These four are computed from the children and have no setters of their own, so they must
        // be raised by hand.
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(SelectionState));
        OnPropertyChanged(nameof(SelectedSizeBytes));
        OnPropertyChanged(nameof(SizeDisplay));
    }
}
