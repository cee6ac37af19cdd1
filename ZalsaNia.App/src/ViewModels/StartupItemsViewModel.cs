using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using ZalsaNia.Core.Autoruns;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Owns the flat Services &amp; Tasks table the same way
/// <see cref="AutorunViewModel"/> owns the apps list. Kept as its own
/// list object; <see cref="StartupViewModel"/> is the shared object both
/// pages are reached through.
/// </summary>
public sealed partial class StartupItemsViewModel : ObservableObject
{
    private readonly StartupItemsCoordinator _coordinator;
    private readonly IStartupItemsDialogs _dialogs;
    private readonly IToastService _toasts;
    private readonly IAppIconLoader _iconLoader;

    public StartupItemsViewModel(
        StartupItemsCoordinator coordinator,
        IStartupItemsDialogs dialogs,
        IToastService toasts,
        IAppIconLoader iconLoader)
    {
        _coordinator = coordinator;
        _dialogs = dialogs;
        _toasts = toasts;
        _iconLoader = iconLoader;
    }

    public ObservableCollection<StartupItemRowViewModel> Items { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isBusy;

    /// <summary>
    /// Recomputed on every read; nothing raises a change for it when Items alone changes, so
    /// LoadAsync raises it by hand once the list is final.
    /// </summary>
    public bool IsEmpty => !IsBusy && Items.Count == 0;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        IReadOnlyList<StartupItem>? items;
        try
        {
            // The coordinator's reads run off the UI thread so the pane
            // isn't frozen while it reads.
            items = await Task.Run(_coordinator.List).ConfigureAwait(true);
            // Cleared only after List returns, so a failed read leaves the old rows until the
            // catch clears them; the pane is never shown half filled.
            Items.Clear();
            foreach (var item in items)
                Items.Add(new StartupItemRowViewModel(item));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Services & tasks load failed");
            // On failure the list ends empty rather than stale, so IsEmpty reports true once
            // IsBusy drops.
            Items.Clear();
        }
        finally
        {
            IsBusy = false;
            // IsBusy's own notification fires before Items is final in some paths; this second
            // raise makes the empty state match the filled list.
            OnPropertyChanged(nameof(IsEmpty));
        }

        // Icons fill in after the list is shown; the load doesn't wait for them.
        IconFillTask = FillIconsAsync();
    }

    /// <summary>
    /// The page's icon fill, kept as a public property (not a local) so
    /// tests can await just this step, which <see cref="LoadAsync"/>
    /// starts but doesn't wait for.
    /// </summary>
    public Task? IconFillTask { get; private set; }

    private async Task FillIconsAsync()
    {
        // ToList takes a snapshot, since a reload during the awaits below clears and refills Items
        // and would break a live enumeration.
        foreach (var row in Items.Where(r => r.NeedsIcon).ToList())
        {
            // Each icon loads off the UI thread, one at a time; ConfigureAwait(true) brings
            // ApplyIcon back to the UI thread that owns the row.
            var source = await Task.Run(() => _iconLoader.Load(row.IconSource)).ConfigureAwait(true);
            if (source is not null)
                row.ApplyIcon(source);
        }
    }

    [RelayCommand]
    private async Task DisableAsync(StartupItemRowViewModel? row)
    {
        // Already off — ordinarily the button isn't even offered in
        // this state, but a binding can race a refresh (e.g. the row
        // was just swapped out by a reload) and still fire the
        // command. Guard here rather than trust the caller's
        // visibility being in sync.
        if (row is null || !row.IsEnabled)
            return;
        // Only disabling asks first; enabling goes straight through.
        if (!await _dialogs.ConfirmDisableAsync(row.Name, row.Item.Kind))
            return;

        await ToggleAsync(row.Item, row.Name, false);
    }

    [RelayCommand]
    private async Task EnableAsync(StartupItemRowViewModel? row)
    {
        if (row is null || row.IsEnabled)
            return;

        await ToggleAsync(row.Item, row.Name, true);
    }

    /// <summary>
    /// Disables or re-enables depending on the row's current state.
    /// </summary>
    [RelayCommand]
    private async Task FlipAsync(StartupItemRowViewModel? row)
    {
        if (row is null)
            return;

        // The row's state is read before the change; DisableAsync and EnableAsync each guard again
        // in case it moved.
        if (row.IsEnabled)
            await DisableAsync(row);
        else
            await EnableAsync(row);

        // A refresh, not an in-place flip — the whole list is reloaded
        // after the change.
        await LoadAsync();
    }

    private async Task ToggleAsync(StartupItem item, string name, bool enabled)
    {
        // The undo callback keeps the item itself, since the row is
        // replaced by the reload that follows the change.
        var applied = await ApplyAsync(item, name, enabled);
        // A failed change already showed its own warning toast, so no success toast or undo is
        // offered.
        if (!applied)
            return;

        // The undo applies the opposite state to the same item; its Task is dropped, so any
        // failure shows only through ApplyAsync's own warning toast.
        _toasts.Show(enabled ? $"Enabled “{name}”" : $"Disabled “{name}”", "Reversible — nothing was removed.", ToastKind.Success,
            () => _ = ApplyAsync(item, name, !enabled));
    }

    /// <summary>
    /// Shared by <see cref="ToggleAsync"/> and the toast's own undo
    /// callback. Returns whether the change went through — the undo
    /// callback doesn't need the answer (a failed undo just leaves
    /// things where the failure toast already said they are), but
    /// <see cref="ToggleAsync"/> uses it to skip issuing a success
    /// toast for a change that never applied.
    /// </summary>
    private async Task<bool> ApplyAsync(StartupItem item, string name, bool enabled)
    {
        var applied = false;
        // Set before the write so IsEmpty stays false while the item's state is changing.
        IsBusy = true;
        try
        {
            // The write runs off the UI thread, same as LoadAsync above.
            await Task.Run(() => _coordinator.SetEnabled(item, enabled)).ConfigureAwait(true);
            applied = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not {Action} startup item {Name} ({Kind})",
                enabled ? "enable" : "disable", name, item.Kind);
            _toasts.Show(
                enabled ? $"Couldn’t enable “{name}”" : $"Couldn’t disable “{name}”",
                SetEnabledRefusalHint(ex),
                ToastKind.Warning);
        }
        finally
        {
            IsBusy = false;
        }

        // Reloads whether or not the write worked, so the rows always show the state read back,
        // not the state asked for.
        await LoadAsync();
        return applied;
    }

    /// <summary>
    /// Access refusals get their own hint; any other failure is taken to mean the entry changed or
    /// vanished since the list was read.
    /// </summary>
    private static string SetEnabledRefusalHint(Exception ex) =>
        ex is UnauthorizedAccessException or SecurityException
            ? "Windows refused the change — security software often protects its own startup entries."
            : "It may have been removed since the list was loaded. Nothing was changed.";
}
