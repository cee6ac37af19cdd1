using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.Core;
using ZalsaNia.Core.Removal;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Deep Clean: lists what no installed program owns any more (dangling uninstall entries, broken
/// autostarts, orphan folders, dead shortcuts) as the same rows the leftover review uses, and moves
/// the ticked ones to the quarantine after the removal review. Nothing is deleted outright.
/// </summary>
public sealed partial class DeepCleanViewModel : ObservableObject
{
    private readonly DeepCleanScanner _scanner;
    private readonly UninstallOrchestrator _orchestrator;
    private readonly IDeepCleanDialogs _dialogs;
    private readonly IQuarantineProgress _progress;
    private readonly IAppSettings _settings;

    public DeepCleanViewModel(
        DeepCleanScanner scanner,
        UninstallOrchestrator orchestrator,
        IDeepCleanDialogs dialogs,
        IQuarantineProgress progress,
        IAppSettings settings)
    {
        _scanner = scanner;
        _orchestrator = orchestrator;
        _dialogs = dialogs;
        _progress = progress;
        _settings = settings;
    }

    public ObservableCollection<LeftoverItemViewModel> Items { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial bool IsBusy { get; set; }

    public bool IsEmpty => !IsBusy && Items.Count == 0;

    /// <summary>
    /// Lists the orphans. With Auto-clean safe orphans on, the unambiguous ones (the auto-removable
    /// tier: uninstall entries and autostarts whose program is gone) are offered in one confirmed
    /// step instead of a per-item review.
    /// </summary>
    [RelayCommand]
    private async Task ScanAsync()
    {
        var plan = await ListAsync();
        if (!_settings.AutoCleanSafeOrphans)
            return;

        var safe = plan.AutoRemovable.ToList();
        // Orphans are counted as the list just built shows them: a key's values make one row.
        var orphans = Items.Count(i => i.IsAutoRemovable);
        if (safe.Count == 0 || !await _dialogs.ConfirmAutoCleanAsync(orphans, SizeOf(safe)).ConfigureAwait(true))
            return;

        // ExecuteAsync removes only the auto-removable tier and reports the rest as skipped.
        await QuarantineAsync(orphans, () => _orchestrator.ExecuteAsync(plan));
    }

    /// <summary>Moves the ticked rows to the quarantine once the removal review approves them.</summary>
    [RelayCommand]
    private async Task CleanAsync()
    {
        // Copied before the dialog, so what gets removed is exactly what was reviewed.
        var rows = Items.Where(i => i.IsSelected && i.CanSelect).ToList();
        var selected = rows.SelectMany(i => i.Actions).ToList();
        if (selected.Count == 0 || !await _dialogs.ConfirmReviewAsync(selected).ConfigureAwait(true))
            return;

        await QuarantineAsync(rows.Count,
            () => _orchestrator.ExecuteApprovedAsync(new RemovalPlan(DeepCleanScanner.PlanId, [.. selected])));
    }

    private async Task<RemovalPlan> ListAsync()
    {
        IsBusy = true;
        try
        {
            // The scan reads the registry and walks folders, so it runs off the UI thread.
            var plan = await Task.Run(_scanner.Scan).ConfigureAwait(true);
            Items.Clear();
            foreach (var row in LeftoverReviewViewModel.Rows(plan.Actions))
                Items.Add(row);
            return plan;
        }
        finally
        {
            IsBusy = false;
            // Items changed while IsBusy stayed true, so IsEmpty is raised again once the list is final.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>Runs the move under the quarantine progress, shows its report, then lists what is left.</summary>
    private async Task QuarantineAsync(int count, Func<Task<UninstallReport>> work)
    {
        var report = await _progress.RunAsync(count, work).ConfigureAwait(true);
        _dialogs.ShowResult(report);
        await ListAsync();
    }

    private static long SizeOf(IEnumerable<RemovalAction> actions) =>
        actions.OfType<FileRemoval>().Sum(f => f.Target.SizeBytes);
}
