/*
 * Presents scanned junk as a grouped list whose selected sizes feed a running total, and cleans
 * the selected children on confirmation. A scan runs the scanner off the UI thread, rebuilds Items
 * and subscribes to each row so any change in its selected size recomputes TotalDisplay. A clean
 * sends copies of the rows that hold only their selected children, records what the cleaner
 * skipped, and then scans again so those skip reasons appear on the matching children as lock
 * reasons.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.Core.Junk;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace ZalsaNia.App.ViewModels;

public sealed partial class JunkViewModel : ObservableObject
{
    /// <summary>
    /// IsEmpty depends on IsBusy, so every IsBusy change also announces IsEmpty and the empty state
    /// stays hidden while a scan runs.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isBusy;
    [ObservableProperty] private string _totalDisplay;

    private JunkScanner _scanner;
    private JunkCleaner _cleaner;
    private IJunkDialogs _dialogs;
    private IJunkProgress _progress;

    /// <summary>
    /// Skip reasons from the last clean, keyed by path without regard to case, so a path that
    /// differs only in letter case still finds its reason on the next scan.
    /// </summary>
    private readonly Dictionary<string, string> _skippedReasons = new(StringComparer.OrdinalIgnoreCase);

    public JunkViewModel(JunkScanner scanner, JunkCleaner cleaner, IJunkDialogs dialogs, IJunkProgress progress)
    {
        _scanner = scanner;
        _cleaner = cleaner;
        _dialogs = dialogs;
        _progress = progress;
        Items = new ObservableCollection<JunkItemViewModel>();
        _totalDisplay = ByteSizeFormatter.Format(0);
    }

    public ObservableCollection<JunkItemViewModel> Items { get; }

    private ICollectionView? _itemsView;
    /// <summary>
    /// The grouped view is built on first access and then reused; GetDefaultView returns the
    /// collection's shared default view, so the Category grouping applies wherever that view is
    /// bound.
    /// </summary>
    public ICollectionView ItemsView => _itemsView ??= BuildItemsView();

    private ICollectionView BuildItemsView()
    {
        var view = CollectionViewSource.GetDefaultView(Items);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(JunkItemViewModel.Category)));
        return view;
    }

    public bool IsEmpty => !IsBusy && Items.Count == 0;

    [RelayCommand]
    private async Task ScanAsync()
    {
        IsBusy = true;
        try
        {
            // Resuming on the captured context means Items is cleared and filled on the thread
            // that created it.
            var results = await Task.Run(_scanner.Scan).ConfigureAwait(true);
            // Old rows are unsubscribed before they are dropped, so they can no longer trigger
            // RecomputeTotal.
            foreach (var old in Items)
                old.PropertyChanged -= OnSourceChanged;
            Items.Clear();
            foreach (var item in results)
            {
                var vm = new JunkItemViewModel(item);
                vm.PropertyChanged += OnSourceChanged;
                // A child gets a lock reason only when its path was skipped in the most recent
                // clean.
                foreach (var child in vm.Children)
                    if (_skippedReasons.TryGetValue(child.Path, out var reason))
                        child.LockReason = reason;
                Items.Add(vm);
            }
            RecomputeTotal();
        }
        finally
        {
            IsBusy = false;
            // Changes to Items raise no IsEmpty notification of their own, so IsEmpty is announced
            // again once the list is final.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    private void OnSourceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(JunkItemViewModel.SelectedSizeBytes))
            RecomputeTotal();
    }

    private void RecomputeTotal()
    {
        TotalDisplay = ByteSizeFormatter.Format(Items.Sum(i => i.SelectedSizeBytes));
    }

    [RelayCommand]
    private async Task CleanAsync()
    {
        // Each `with` copy keeps only the selected children and resizes itself from them: children
        // of 10, 20 and 30 bytes with the first two selected become a source of 30 bytes.
        var sources = Items
            .Where(s => s.SelectedChildren.Length > 0)
            .Select(s => s.Item with
            {
                Children = s.SelectedChildren,
                SizeBytes = s.SelectedChildren.Sum(c => c.SizeBytes)
            })
            .ToList();

        var childCount = sources.Sum(s => s.Children.Length);
        // With nothing selected, no confirmation dialog is shown.
        if (childCount == 0) return;

        if (!await _dialogs.ConfirmCleanAsync(childCount, sources.Sum(s => s.SizeBytes)))
        {
            return;
        }

        var result = await _progress.RunAsync(childCount, () => _cleaner.CleanAsync(sources));

        // Clearing first means only skips from this clean are shown after the rescan.
        _skippedReasons.Clear();
        foreach (var skipped in result.Skipped)
            _skippedReasons[skipped.Path] = skipped.Reason;

        // The rescan shows what is left on disk and applies the skip reasons just recorded.
        await ScanAsync();
    }
}
