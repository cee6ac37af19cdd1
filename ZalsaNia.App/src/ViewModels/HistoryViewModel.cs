using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.Core.History;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Drives the "Clear browsing history" page. It lists the history, cookies and caches of every
/// Chromium and Firefox profile, grouped by browser profile, and sends whatever you check to the
/// Recycle Bin.
/// </summary>
public sealed partial class HistoryViewModel : ObservableObject
{
    private readonly HistoryScanner _scanner;
    private readonly HistoryCleaner _cleaner;
    private readonly IHistoryDialogs _dialogs;
    private readonly IRecycleProgress _recycle;

    private ICollectionView? _itemsView;

    public HistoryViewModel(
        HistoryScanner scanner, HistoryCleaner cleaner, IHistoryDialogs dialogs, IRecycleProgress recycle)
    {
        _scanner = scanner;
        _cleaner = cleaner;
        _dialogs = dialogs;
        _recycle = recycle;
        Items = new ObservableCollection<HistoryItemViewModel>();
        TotalDisplay = ByteSizeFormatter.Format(0);
    }

    /// <summary>Every item across every profile, as one flat list; <see cref="ItemsView"/> groups it.</summary>
    public ObservableCollection<HistoryItemViewModel> Items { get; }

    /// <summary>The single view the page binds to. It groups the items by browser profile.</summary>
    public ICollectionView ItemsView => _itemsView ??= BuildItemsView();

    private ICollectionView BuildItemsView()
    {
        // The default view is shared by every binding to Items. It is built only once, so the
        // grouping is added only once.
        var view = CollectionViewSource.GetDefaultView(Items);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(HistoryItemViewModel.Group)));
        return view;
    }

    /// <summary>True when the list is settled and found nothing.</summary>
    public bool IsEmpty => !IsBusy && Items.Count == 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string TotalDisplay { get; set; }

    /// <summary>Lists every item. The scan runs on a thread pool thread so that it never blocks
    /// the UI thread.</summary>
    [RelayCommand]
    private async Task ScanAsync()
    {
        IsBusy = true;
        try
        {
            var items = await Task.Run(_scanner.Scan).ConfigureAwait(true);

            // The old list is cleared only after the scan has returned, so it stays on screen
            // while a scan runs and survives a scan that throws.
            Items.Clear();
            foreach (var item in items)
                Items.Add(new HistoryItemViewModel(item));
            TotalDisplay = ByteSizeFormatter.Format(items.Sum(i => i.SizeBytes));
        }
        finally
        {
            IsBusy = false;
            // Adding to or clearing Items never raises IsEmpty by itself, so it is raised here
            // once the list has settled.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>Sends the checked items to the Recycle Bin once the user confirms the count and
    /// size, then scans again.</summary>
    [RelayCommand]
    private async Task CleanAsync()
    {
        // The checked items are copied before the dialog is awaited, so changes made while it is
        // open don't alter what gets cleaned.
        var selected = Items.Where(i => i.IsSelected).Select(i => i.Item).ToList();
        if (selected.Count == 0) return;

        if (!await _dialogs.ConfirmCleanAsync(selected.Count, selected.Sum(i => i.SizeBytes)))
            return;

        await _recycle.RunAsync(selected.Count, async () =>
        {
            var result = await _cleaner.CleanAsync(selected);
            return result.ReclaimedBytes;
        });
        // A rescan shows what is left, including items the browser held open and so kept.
        await ScanAsync();
    }
}
