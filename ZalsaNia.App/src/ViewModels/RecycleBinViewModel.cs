using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.App.ViewModels;

/// <summary>Backs the Recycle Bin view — browse, restore, or empty ZalsaNia's own quarantine.</summary>
public sealed partial class RecycleBinViewModel : ObservableObject
{
    private readonly IRecycleBin _recycleBin;
    private readonly IRecycleBinDialogs _dialogs;
    private readonly IEmptyProgress _emptyProgress;
    private long _sizeBytes;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty), nameof(HasItems))]
    private bool _isBusy;

    [ObservableProperty] private string _sizeDisplay;

    public RecycleBinViewModel(IRecycleBin recycleBin, IRecycleBinDialogs dialogs, IEmptyProgress emptyProgress)
    {
        _recycleBin = recycleBin;
        _dialogs = dialogs;
        _emptyProgress = emptyProgress;
        Items = new ObservableCollection<RecycleBinItemViewModel>();
        _sizeDisplay = ByteSizeFormatter.Format(0);
    }

    /// <summary>The quarantined batches, newest first — empty when the bin has nothing in it.</summary>
    public ObservableCollection<RecycleBinItemViewModel> Items { get; }

    /// <summary>True when a scan is finished and the bin is genuinely empty — what the empty-state panel keys on.</summary>
    public bool IsEmpty => !IsBusy && Items.Count == 0;

    /// <summary>True when a scan is finished and there's at least one batch to show — keys the count-and-list layout.</summary>
    public bool HasItems => !IsBusy && Items.Count > 0;

    /// <summary>Lists the quarantined batches and recomputes the bin's size on disk.</summary>
    [RelayCommand]
    private async Task ScanAsync()
    {
        // The state flags report false while this runs, so the view shows neither the empty panel
        // nor the list during a scan.
        IsBusy = true;
        try
        {
            // Listing and sizing run on the thread pool; ConfigureAwait(true) brings the
            // continuation back to the UI thread, which the Items edits below require.
            var scanned = await Task.Run(async () =>
            {
                var entries = await _recycleBin.ListAsync().ConfigureAwait(false);
                return (Entries: entries, Size: _recycleBin.GetRecycleBinSizeBytes());
            }).ConfigureAwait(true);

            Items.Clear();
            foreach (var entry in scanned.Entries)
                Items.Add(new RecycleBinItemViewModel(entry));

            _sizeBytes = scanned.Size;
            SizeDisplay = ByteSizeFormatter.Format(scanned.Size);
        }
        finally
        {
            // IsEmpty and HasItems also depend on Items.Count, which changed after IsBusy last
            // notified, so both are raised again after the scan.
            IsBusy = false;
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasItems));
        }
    }

    /// <summary>Restores one quarantined batch to where it was removed from — rescans when done so the list and size stay accurate.</summary>
    [RelayCommand]
    private async Task Restore(RecycleBinItemViewModel item)
    {
        await _recycleBin.RestoreAsync(item.Entry);
        await ScanAsync();
    }

    /// <summary>Restores every quarantined batch, then rescans.</summary>
    [RelayCommand]
    private async Task RestoreAll()
    {
        // Iterates a snapshot so the loop never enumerates Items while a restore or rescan could
        // change it.
        foreach (var item in Items.ToList())
            await _recycleBin.RestoreAsync(item.Entry);

        await ScanAsync();
    }

    /// <summary>Permanently deletes all quarantined data — asks for confirmation first, then rescans.</summary>
    [RelayCommand]
    private async Task EmptyAsync()
    {
        // The count is taken before any awaits so the confirmation and progress text describe the
        // same batches.
        var count = Items.Count;

        // Nothing quarantined, or the user declined — nothing to do.
        if (count == 0 || !await _dialogs.ConfirmEmptyAsync(_sizeBytes))
            return;

        // The size is captured now because the rescan below resets it.
        var freed = _sizeBytes;

        try
        {
            // A failed empty throws, so the progress closes without its finished screen.
            await _emptyProgress.RunAsync(
                new EmptyProgressCopy(
                    Title: "Emptying the Recycle Bin…",
                    Subtitle: $"Permanently deleting {count} item{(count == 1 ? "" : "s")} — this can't be undone.",
                    CompletionDetail: $"{count} item{(count == 1 ? "" : "s")} deleted for good. The Recycle Bin is now empty."),
                count,
                async () => await _recycleBin.EmptyRecycleBinAsync() ? freed : throw new IOException("Windows could not empty the Recycle Bin."));
        }
        catch (IOException)
        {
            _dialogs.ShowEmptyFailed();
        }

        // Rescans even after a failed empty so the list and size match what is actually on disk.
        await ScanAsync();
    }
}
