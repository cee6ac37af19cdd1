using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.BrowserExtensions;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Programs › Extensions: every installed browser extension, plus the ones removed here that still
/// sit in the quarantine. Removing moves an extension to the quarantine and restoring puts it back,
/// so nothing is ever deleted outright.
/// </summary>
public sealed partial class BrowserExtensionsViewModel : ObservableObject
{
    private readonly BrowserExtensionScanner _scanner;
    private readonly IQuarantineStore _store;
    private readonly IToastService _toasts;

    public BrowserExtensionsViewModel(BrowserExtensionScanner scanner, IQuarantineStore store, IToastService toasts)
    {
        _scanner = scanner;
        _store = store;
        _toasts = toasts;
    }

    /// <summary>Installed extensions first, then the removed ones that can be restored.</summary>
    public ObservableCollection<BrowserExtensionRowViewModel> Items { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial bool IsBusy { get; set; }

    public bool IsEmpty => !IsBusy && Items.Count == 0;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The profile walk and the quarantine listing both read the disk, so they run off the
            // UI thread; the rows are built back on it.
            var (installed, removed) = await Task.Run(async () =>
            {
                var found = _scanner.ScanInstalled();
                var entries = await _store.ListAsync().ConfigureAwait(false);
                // A restored entry is installed again and listed as such; other quarantined items
                // are not extensions.
                return (found, entries.Where(e => !e.Restored && _scanner.IsExtensionOrigin(e.Description)).ToList());
            }).ConfigureAwait(true);

            Items.Clear();
            foreach (var extension in installed)
                Items.Add(BrowserExtensionRowViewModel.Installed(extension));
            foreach (var entry in removed)
                Items.Add(BrowserExtensionRowViewModel.Removed(entry));
        }
        finally
        {
            IsBusy = false;
            // Items changed while IsBusy stayed true, so IsEmpty is raised again once the list is final.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    private async Task RemoveAsync(BrowserExtensionRowViewModel? row)
    {
        if (row?.RemoveAction is not { } action)
            return;

        await ApplyAsync(() => _store.QuarantineAsync(action), row.Name,
            $"Removed “{row.Name}”", "Moved to Quarantine — restore it here anytime.",
            $"Couldn’t remove “{row.Name}”");
    }

    [RelayCommand]
    private async Task RestoreAsync(BrowserExtensionRowViewModel? row)
    {
        if (row?.Token is not { } token)
            return;

        await ApplyAsync(() => _store.RestoreAsync(token), row.Name,
            $"Restored “{row.Name}”", "Restart the browser to see it again.",
            $"Couldn’t restore “{row.Name}”");
    }

    /// <summary>
    /// Runs one quarantine move and reloads whether or not it worked, so the rows show what the
    /// disk and the quarantine hold; a failure (a browser holding the files, say) gets a warning
    /// toast instead of ending the page.
    /// </summary>
    private async Task ApplyAsync(Func<Task> change, string name, string doneTitle, string doneSub, string failedTitle)
    {
        IsBusy = true;
        try
        {
            await change().ConfigureAwait(true);
            _toasts.Show(doneTitle, doneSub, ToastKind.Success);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Browser extension change failed for {Name}", name);
            _toasts.Show(failedTitle, "Close the browser, then try again.", ToastKind.Warning);
        }
        finally
        {
            IsBusy = false;
        }

        await LoadAsync();
    }
}
