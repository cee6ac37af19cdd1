/*
 * Scans dev-tool caches off the UI thread, wraps each one as a selectable row, and shows them in a
 * view grouped by category. Cleaning takes the ticked rows and asks for confirmation with their
 * count and total bytes. It then runs the cleaner inside the recycle progress handler and rescans,
 * so the list and the total show what remains. IsBusy and the Items count together decide IsEmpty.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.Core.DevTools;

namespace ZalsaNia.App.ViewModels;

/// <summary>A detected dev-tool cache, wrapped for the checkbox list.</summary>
public sealed class DevToolCacheItemViewModel : ICleanerRow
{
    public DevToolCacheItemViewModel(DevToolCache cache)
    {
        Cache = cache;
        // The size text is formatted once here, while SizeBytes reads the wrapped cache on every
        // call.
        SizeDisplay = ByteSizeFormatter.Format(cache.SizeBytes);
    }

    public DevToolCache Cache { get; }

    public string Tool => Cache.Tool;

    public string Description => Cache.Description;

    public string Path => Cache.Path;

    public string Category => Cache.Category;

    public string SizeDisplay { get; }

    public long SizeBytes => Cache.SizeBytes;

    public string Title => Tool;

    public string Detail => Description;

    public bool IsSelected { get; set; }
}

/// <summary>
/// Drives the Developer cleanup page: scans well-known package-manager and
/// build caches, lets the user tick groups, and reclaims them through the
/// shared recycle pipeline. Selection-first — nothing is removed without an
/// explicit confirmation dialog.
/// </summary>
public sealed partial class DevToolCacheViewModel : ObservableObject
{
    private readonly DevToolCacheScanner _scanner;
    private readonly DevToolCacheCleaner _cleaner;
    private readonly IDevToolDialogs _dialogs;
    private readonly IRecycleProgress _recycle;

    public DevToolCacheViewModel(
        DevToolCacheScanner scanner,
        DevToolCacheCleaner cleaner,
        IDevToolDialogs dialogs,
        IRecycleProgress recycle)
    {
        _scanner = scanner;
        _cleaner = cleaner;
        _dialogs = dialogs;
        _recycle = recycle;
        Items = new ObservableCollection<DevToolCacheItemViewModel>();
        // Starts the total at a formatted zero so the label has text before the first scan.
        _totalDisplay = ByteSizeFormatter.Format(0);
    }

    public ObservableCollection<DevToolCacheItemViewModel> Items { get; }

    /// <summary>
    /// Items grouped by cache category.
    /// </summary>
    public ICollectionView ItemsView => _itemsView ??= BuildItemsView();

    private ICollectionView? _itemsView;

    private ICollectionView BuildItemsView()
    {
        // GetDefaultView returns the shared default view of Items, so this grouping applies to
        // every binding of that collection. ItemsView builds it on first access and caches it.
        var view = CollectionViewSource.GetDefaultView(Items);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DevToolCacheItemViewModel.Category)));
        return view;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isBusy;

    [ObservableProperty] private string _totalDisplay;

    public bool IsEmpty => !IsBusy && Items.Count == 0;

    [RelayCommand]
    private async Task ScanAsync()
    {
        IsBusy = true;
        try
        {
            // The scan runs on a thread-pool thread, and ConfigureAwait(true) resumes on the
            // captured context, so the ObservableCollection below is changed from the UI thread.
            var caches = await Task.Run(() => _scanner.Scan()).ConfigureAwait(true);
            Items.Clear();
            foreach (var cache in caches)
                Items.Add(new DevToolCacheItemViewModel(cache));
            TotalDisplay = ByteSizeFormatter.Format(caches.Sum(c => c.SizeBytes));
        }
        finally
        {
            IsBusy = false;
            // Raised explicitly so bindings re-read IsEmpty after Items was replaced.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    private async Task CleanAsync()
    {
        var selected = Items.Where(i => i.IsSelected)
            .Select(i => i.Cache)
            .ToList();
        // With nothing ticked, no dialog is shown.
        if (selected.Count == 0) return;
        if (!await _dialogs.ConfirmCleanAsync(selected.Count, selected.Sum(c => c.SizeBytes))) return;

        // The lambda returns the cleaner's reclaimed byte count to the progress handler, which
        // also gets the number of caches being removed.
        await _recycle.RunAsync(selected.Count, async () =>
        {
            var result = await _cleaner.CleanAsync(selected);
            return result.ReclaimedBytes;
        });
        // Rescanning drops the removed caches from Items and recomputes TotalDisplay.
        await ScanAsync();
    }
}
