using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.Core.Mru;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Drives the "Clear Windows history" page. It lists everything that Explorer's and Office's
/// recent-file lists keep, grouped by the store that holds each entry (Windows or Office).
/// It clears whatever you check.
/// </summary>
public sealed partial class MruViewModel : ObservableObject
{
    private readonly MruScanner _scanner;
    private readonly OfficeMruScanner _officeScanner;
    private readonly MruCleaner _cleaner;
    private readonly IMruDialogs _dialogs;

    /// <summary>The store an entry belongs to. These two strings are also the
    /// <see cref="MruItemViewModel.Group"/> keys that entries are bucketed under.</summary>
    private const string ExplorerGroup = "Windows recent lists";
    private const string OfficeGroup = "Office recent files";

    private ICollectionView? _itemsView;

    public MruViewModel(
        MruScanner scanner, OfficeMruScanner officeScanner, MruCleaner cleaner, IMruDialogs dialogs)
    {
        _scanner = scanner;
        _officeScanner = officeScanner;
        _cleaner = cleaner;
        _dialogs = dialogs;
        Items = new ObservableCollection<MruItemViewModel>();
    }

    /// <summary>
    /// Every entry across every store, as one flat list. The view adds grouping on top of it
    /// through <see cref="ItemsView"/>.
    /// </summary>
    public ObservableCollection<MruItemViewModel> Items { get; }

    /// <summary>
    /// The single view the page binds to. It groups the entries by store.
    /// </summary>
    public ICollectionView ItemsView => _itemsView ??= BuildItemsView();

    private ICollectionView BuildItemsView()
    {
        // The default view is shared by every binding to Items. It is built only once, so the
        // grouping is added only once.
        var view = CollectionViewSource.GetDefaultView(Items);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(MruItemViewModel.Group)));
        return view;
    }

    /// <summary>True when the list is settled and found nothing. The page then shows an
    /// empty state instead of an empty-looking list.</summary>
    public bool IsEmpty => !IsBusy && Items.Count == 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isBusy;

    [ObservableProperty]
    private int _totalEntries;

    /// <summary>Lists every entry. The scan runs on a thread pool thread so that it never
    /// blocks the UI thread.</summary>
    [RelayCommand]
    private async Task ScanAsync()
    {
        IsBusy = true;
        try
        {
            // Both scans run one after the other on a single pool thread. ConfigureAwait(true)
            // brings the rest back to the UI thread, where the bound Items collection must be
            // changed.
            var (explorer, office) = await Task.Run(
                () => (_scanner.Scan(), _officeScanner.Scan())).ConfigureAwait(true);

            // The old list is cleared only after both scans have returned, so it stays on screen
            // while a scan runs and survives a scan that throws.
            Items.Clear();
            foreach (var item in explorer)
                Items.Add(new MruItemViewModel(item, ExplorerGroup));
            foreach (var item in office)
                Items.Add(new MruItemViewModel(item, OfficeGroup));

            // This counts entries, not rows. Two rows holding 3 and 5 entries give 8.
            TotalEntries = explorer.Concat(office).Sum(i => i.EntryCount);
        }
        finally
        {
            IsBusy = false;
            // Adding to or clearing Items never raises IsEmpty by itself, so it is raised here
            // once the list has settled.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>Clears the checked entries once the user confirms the counts, then scans
    /// again.</summary>
    [RelayCommand]
    private async Task CleanAsync()
    {
        // The checked items are copied before the dialog is awaited, so changes made while it is
        // open don't alter what gets cleaned.
        var selected = Items.Where(i => i.IsSelected).Select(i => i.Item).ToList();
        if (selected.Count == 0) return;

        // The dialog gets a row count and an entry count. Rows holding 3 and 4 entries give 2 and
        // 7.
        if (!await _dialogs.ConfirmCleanAsync(selected.Count, selected.Sum(i => i.EntryCount)))
            return;

        MruCleanResult result;
        IsBusy = true;
        try
        {
            result = await _cleaner.CleanAsync(selected);
        }
        finally
        {
            IsBusy = false;
        }

        // If the cleaner throws, no result is shown and no rescan happens.
        _dialogs.ShowCleanResult(result);
        await ScanAsync();
    }
}
