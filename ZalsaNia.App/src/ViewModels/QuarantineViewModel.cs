/*
 * Shows quarantined entries from a store as read-only rows and lets the user restore one,
 * permanently delete one, or empty the store. Each action calls the store and then LoadAsync,
 * which rebuilds every row from a fresh listing, so rows are snapshots that never update in place.
 * IsBusy brackets load, restore and single delete and drives both IsEmpty and HasItems. Deletes
 * ask for confirmation only when the ConfirmBeforePermanentDelete setting is on.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.App.ViewModels;

/// <summary>One quarantined item, as a row.</summary>
public sealed class QuarantineItemViewModel
{
    private readonly QuarantineEntry _entry;

    public QuarantineItemViewModel(QuarantineEntry entry)
    {
        _entry = entry;
        Token = _entry.Token;
        Description = _entry.Description;
        // Converted to local time and formatted with the invariant culture, so the text is the
        // same under any UI language.
        QuarantinedAt = _entry.QuarantinedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        Restored = _entry.Restored;
        Status = _entry.Restored ? "Restored" : "Quarantined";
    }

    public QuarantineToken Token { get; }

    public string Description { get; }

    public string QuarantinedAt { get; }

    public bool Restored { get; }

    public string Status { get; }

    /// <summary>
    /// A restore shows on the page only after LoadAsync builds new rows.
    /// </summary>
    public bool CanRestore => !_entry.Restored;
}

/// <summary>List view-model for the Quarantine page. ``IsEmpty`` mirrors the
/// Items count so the page can show an &quot;empty quarantine&quot; card when there is
/// nothing in it.</summary>
public sealed partial class QuarantineViewModel : ObservableObject
{
    private readonly IQuarantineStore _store;
    private readonly IQuarantineDialogs _dialogs;
    private readonly IEmptyProgress _progress;
    private readonly IAppSettings _settings;

    public QuarantineViewModel(
        IQuarantineStore store,
        IQuarantineDialogs dialogs,
        IEmptyProgress emptyProgress,
        IAppSettings settings)
    {
        _store = store;
        _dialogs = dialogs;
        _progress = emptyProgress;
        _settings = settings;
        Items = new ObservableCollection<QuarantineItemViewModel>();
    }

    public ObservableCollection<QuarantineItemViewModel> Items { get; }

    public bool IsEmpty => !IsBusy && Items.Count == 0;

    public bool HasItems => !IsBusy && Items.Count > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [NotifyPropertyChangedFor(nameof(HasItems))]
    private bool _isBusy;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Task.Run unwraps the returned task, so the listing starts on a pool thread and the
            // rows are rebuilt on the UI thread after the await.
            var entries = await Task.Run(() => _store.ListAsync()).ConfigureAwait(true);
            Items.Clear();
            foreach (var entry in entries)
            {
                Items.Add(new QuarantineItemViewModel(entry));
            }
        }
        finally
        {
            IsBusy = false;
            // Raised again after Items is refilled so both flags reflect the new count.
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasItems));
        }
    }

    [RelayCommand]
    private async Task RestoreAsync(QuarantineItemViewModel? item)
    {
        // Already restored rows are ignored, matching CanRestore.
        if (item is null || item.Restored)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _store.RestoreAsync(item.Token).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }

        // The reload sits outside the finally block, so if the store call throws, the exception
        // propagates and the list is not reloaded.
        await LoadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task DeleteAsync(QuarantineItemViewModel? item)
    {
        // With the setting off, the dialog is skipped and the delete runs directly; a null item
        // returns before any dialog.
        if (item is null || (_settings.ConfirmBeforePermanentDelete
                             && !await _dialogs.ConfirmDeleteAsync(item.Description).ConfigureAwait(true)))
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _store.DeleteAsync(item.Token).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }

        await LoadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task DeleteAllAsync()
    {
        // Count of rows as last loaded, used for the dialog, the wording and the progress total; a
        // count of 1 gives "backup" and "item", and 3 gives "backups" and "items".
        var count = Items.Count;
        if (count == 0 || (_settings.ConfirmBeforePermanentDelete
                           && !await _dialogs.ConfirmDeleteAllAsync(count).ConfigureAwait(true)))
        {
            return;
        }

        // The item count is the progress total; the store reports entries, not bytes, so no bytes
        // are claimed as freed.
        await _progress.RunAsync(
            new EmptyProgressCopy(
                Title: "Emptying the Quarantine…",
                Subtitle: $"Permanently deleting {count} backup{(count == 1 ? "" : "s")} — this can't be undone.",
                CompletionDetail: $"{count} item{(count == 1 ? "" : "s")} deleted for good. Your quarantine is now empty."),
            count,
            async () =>
            {
                await _store.DeleteAllAsync().ConfigureAwait(true);
                return 0L;
            }).ConfigureAwait(true);

        // Rebuilds the rows from the store so the page shows whatever remains after the
        // delete-all.
        await LoadAsync().ConfigureAwait(true);
    }
}
