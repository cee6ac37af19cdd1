using System.Collections.ObjectModel;
using System.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using ZalsaNia.Core.Autoruns;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Owns the Startup › Apps list (Run keys and Startup folders) the same way
/// <see cref="StartupItemsViewModel"/> owns services and tasks. Switching an
/// entry writes the StartupApproved value Task Manager reads, so the entry
/// itself is never removed and the change is reversible.
/// </summary>
public sealed partial class AutorunViewModel : ObservableObject
{
    private readonly AutorunScanner _scanner;
    private readonly IStartupApprovalController _approvals;
    private readonly IToastService _toasts;
    private readonly IAppIconLoader _iconLoader;

    public AutorunViewModel(
        AutorunScanner scanner,
        IStartupApprovalController approvals,
        IToastService toasts,
        IAppIconLoader iconLoader)
    {
        _scanner = scanner;
        _approvals = approvals;
        _toasts = toasts;
        _iconLoader = iconLoader;
    }

    public ObservableCollection<AutorunRowViewModel> Items { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// Recomputed on every read; LoadAsync raises it by hand once the list is final.
    /// </summary>
    public bool IsEmpty => !IsBusy && Items.Count == 0;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The registry and folder reads run off the UI thread.
            var entries = await Task.Run(_scanner.Scan).ConfigureAwait(true);
            // Cleared only after Scan returns, so the pane is never shown half filled.
            Items.Clear();
            foreach (var entry in entries)
                Items.Add(new AutorunRowViewModel(entry));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Autorun apps load failed");
            // On failure the list ends empty rather than stale.
            Items.Clear();
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(IsEmpty));
        }

        // Icons fill in after the list is shown; the load doesn't wait for them.
        IconFillTask = FillIconsAsync();
    }

    /// <summary>
    /// The page's icon fill, kept as a property so it can be awaited on its
    /// own; <see cref="LoadAsync"/> starts it but doesn't wait for it.
    /// </summary>
    public Task? IconFillTask { get; private set; }

    private async Task FillIconsAsync()
    {
        // A snapshot, since a reload during the awaits below clears and refills Items.
        foreach (var row in Items.Where(r => r.NeedsIcon).ToList())
        {
            var source = await Task.Run(() => _iconLoader.Load(row.IconSource!)).ConfigureAwait(true);
            if (source is not null)
                row.ApplyIcon(source);
        }
    }

    [RelayCommand]
    private async Task DisableAsync(AutorunRowViewModel? row)
    {
        // A binding can race a reload and fire for a row already in the other state.
        if (row is null || !row.CanDisable)
            return;

        await ToggleAsync(row.Entry, false);
    }

    [RelayCommand]
    private async Task EnableAsync(AutorunRowViewModel? row)
    {
        if (row is null || !row.CanEnable)
            return;

        await ToggleAsync(row.Entry, true);
    }

    private async Task ToggleAsync(AutorunEntry entry, bool enabled)
    {
        // A failed change already showed its own warning toast, so no success toast or undo is offered.
        if (!await ApplyAsync(entry, enabled))
            return;

        // The undo keeps the entry itself, since the row is replaced by the reload.
        _toasts.Show(enabled ? $"Enabled “{entry.Name}”" : $"Disabled “{entry.Name}”", "Reversible — nothing was removed.", ToastKind.Success,
            () => _ = ApplyAsync(entry, !enabled));
    }

    /// <summary>
    /// Shared by <see cref="ToggleAsync"/> and the toast's undo. Reloads whether
    /// or not the write worked, so the rows show the state read back.
    /// </summary>
    private async Task<bool> ApplyAsync(AutorunEntry entry, bool enabled)
    {
        var applied = false;
        IsBusy = true;
        try
        {
            await Task.Run(() => _approvals.SetEnabled(entry.Approval!, enabled)).ConfigureAwait(true);
            applied = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not {Action} autorun {Name} ({Location})",
                enabled ? "enable" : "disable", entry.Name, entry.Location);
            // Machine-wide entries need elevation; anything else means the entry moved since the list was read.
            _toasts.Show(
                enabled ? $"Couldn’t enable “{entry.Name}”" : $"Couldn’t disable “{entry.Name}”",
                ex is UnauthorizedAccessException or SecurityException
                    ? "Windows refused the change — entries for all users need administrator rights."
                    : "It may have been removed since the list was loaded. Nothing was changed.",
                ToastKind.Warning);
        }
        finally
        {
            IsBusy = false;
        }

        await LoadAsync();
        return applied;
    }
}
