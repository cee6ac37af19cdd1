/*
 * Scans a workspace for project artifacts off the UI thread, lists them as selectable rows grouped
 * by their Group value, and deletes the selected ones after confirmation. ScanAsync rebuilds Items
 * and the size total. CleanAsync asks for confirmation, runs the cleaner under a progress
 * presenter and then calls ScanAsync so the list reflects what remains. IsBusy brackets each scan
 * and drives IsEmpty.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.Core.Workspaces;

namespace ZalsaNia.App.ViewModels;

/// <summary>List view-model for the Project Artifacts page. The heavy ``Scan``
/// call runs on a thread-pool thread so the UI never freezes; the view
/// grey-overlays via ``IsBusy``.
///
/// <para>The list is grouped by ``ProjectArtifactItemViewModel.Group`` via a
/// ``CollectionViewSource``-bridged ``ItemsView``.</para></summary>
public sealed partial class ProjectArtifactsViewModel : ObservableObject
{
    private readonly WorkspaceArtifactScanner _scanner;
    private readonly ProjectArtifactCleaner _cleaner;
    private readonly IProjectArtifactsDialogs _dialogs;
    private readonly IRecycleProgress _progress;
    private ICollectionView? _itemsView;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isBusy;

    [ObservableProperty]
    private string _totalDisplay;

    public ProjectArtifactsViewModel(
        WorkspaceArtifactScanner scanner,
        ProjectArtifactCleaner cleaner,
        IProjectArtifactsDialogs dialogs,
        IRecycleProgress recycle)
    {
        _scanner = scanner;
        _cleaner = cleaner;
        _dialogs = dialogs;
        _progress = recycle;
        Items = new ObservableCollection<ProjectArtifactItemViewModel>();
        // Set on the field so the total shows a zero size before the first scan completes.
        _totalDisplay = ByteSizeFormatter.Format(0);
    }

    public ObservableCollection<ProjectArtifactItemViewModel> Items { get; }

    /// <summary>Cached ``ICollectionView`` over ``Items`` grouped by ``Group``.  The
    /// XAML page binds ``ItemsSource=&quot;{Binding ItemsView}&quot;``.</summary>
    public ICollectionView ItemsView => _itemsView ??= BuildItemsView();

    private ICollectionView BuildItemsView()
    {
        // Runs once per instance because ItemsView caches the result; a second call would add
        // another group description to the same default view and nest the groups twice.
        var view = CollectionViewSource.GetDefaultView(Items);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ProjectArtifactItemViewModel.Group)));
        return view;
    }

    /// <summary>True when no scan is running and ``Items`` is empty.</summary>
    public bool IsEmpty => !IsBusy && Items.Count == 0;

    [RelayCommand]
    private async Task ScanAsync()
    {
        IsBusy = true;
        try
        {
            // Resumes on the captured context, so Items, which the view is bound to, is cleared
            // and refilled on the UI thread.
            var found = await Task.Run(_scanner.Scan).ConfigureAwait(true);
            Items.Clear();
            foreach (var artifact in found)
            {
                Items.Add(new ProjectArtifactItemViewModel(artifact));
            }

            // For example, artifacts of 1,000 and 2,500 bytes give Format(3500).
            TotalDisplay = ByteSizeFormatter.Format(found.Sum(a => a.SizeBytes));
        }
        finally
        {
            // Runs on failure too, so an exception from Scan still clears the overlay before it
            // propagates; IsEmpty is raised again so bindings read the final Items count.
            IsBusy = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    private async Task CleanAsync()
    {
        // Snapshot taken before the dialog, so the confirmed count and size match exactly what is
        // handed to the cleaner.
        var selected = Items
            .Where(i => i.IsSelected)
            .Select(i => i.Artifact)
            .ToList();

        if (selected.Count == 0)
        {
            // With nothing selected the command does nothing: no dialog and no rescan.
            return;
        }

        var proceed = await _dialogs
            .ConfirmCleanAsync(selected.Count, selected.Sum(a => a.SizeBytes))
            .ConfigureAwait(true);
        if (!proceed)
        {
            return;
        }

        // The selected count is the progress total, and the delegate hands the report's reclaimed
        // bytes back to the presenter.
        await _progress.RunAsync(selected.Count, async () =>
        {
            var report = await _cleaner.CleanAsync(selected).ConfigureAwait(true);
            return report.ReclaimedBytes;
        }).ConfigureAwait(true);

        // Rebuilds the list and total from a fresh scan instead of removing rows one by one.
        await ScanAsync().ConfigureAwait(true);
    }
}
