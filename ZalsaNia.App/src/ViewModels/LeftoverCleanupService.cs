/*
 * Takes a removal plan through leftover review, a breakdown confirmation, optional release of file
 * locks and quarantine under a progress display. A null report means the plan was empty, the user
 * approved nothing or declined the breakdown. The plan that gets executed holds only the approved
 * actions under the original application id. PreviewReviewAsync shows the same two dialogs but
 * executes nothing and only reports whether the user confirmed.
 */
using System.Collections.Immutable;
using ZalsaNia.Core;
using ZalsaNia.Core.Removal;
using Serilog;

namespace ZalsaNia.App.ViewModels;

public sealed class LeftoverCleanupService
{
    private IUninstallDialogs _dialogs;
    private IQuarantineProgress _quarantineProgress;
    private UninstallOrchestrator _orchestrator;
    /// <summary>
    /// Both optional; without a lock releaser no processes are stopped, and without a toast service
    /// the result is only logged.
    /// </summary>
    private readonly PlanLockReleaser? _lockReleaser;
    private readonly IToastService? _toasts;

    public LeftoverCleanupService(IUninstallDialogs dialogs, IQuarantineProgress quarantineProgress, UninstallOrchestrator orchestrator, PlanLockReleaser? lockReleaser = null, IToastService? toasts = null)
    {
        _dialogs = dialogs;
        _quarantineProgress = quarantineProgress;
        _orchestrator = orchestrator;
        _lockReleaser = lockReleaser;
        _toasts = toasts;
    }

    public async Task<UninstallReport?> ReviewAndQuarantineAsync(RemovalPlan plan)
    {
        if (plan.Actions.Length == 0)
        {
            return null;
        }

        var approved = await _dialogs.ReviewLeftoversAsync(plan).ConfigureAwait(true);
        if (approved == null || approved.Count <= 0)
        {
            return null;
        }

        if (!await _dialogs.ConfirmRemovalBreakdownAsync(approved).ConfigureAwait(true))
        {
            return null;
        }

        // Actions the user left out of the review never reach lock release or the orchestrator.
        var approvedPlan = new RemovalPlan(plan.ApplicationId, [.. approved]);
        await ReleaseLocksAsync(approvedPlan).ConfigureAwait(true);
        // The progress total is the number of approved actions.
        return await _quarantineProgress.RunAsync(approved.Count, () => _orchestrator.ExecuteApprovedAsync(approvedPlan)).ConfigureAwait(true);
    }

    public async Task<bool> PreviewReviewAsync(RemovalPlan plan)
    {
        var approved = await _dialogs.ReviewLeftoversAsync(plan).ConfigureAwait(true);
        if (approved == null || approved.Count <= 0)
        {
            return false;
        }

        return await _dialogs.ConfirmRemovalBreakdownAsync(approved).ConfigureAwait(true);
    }

    private async Task ReleaseLocksAsync(RemovalPlan approvedPlan)
    {
        if (_lockReleaser == null) return;
        var release = await _lockReleaser.ReleaseForApprovedAsync(approvedPlan).ConfigureAwait(true);
        // Nothing is logged when nothing was released and nothing failed.
        if (!release.ReleasedAnything && release.Failed.Length == 0) return;
        Log.Information("Lock release for {ApplicationId}: stopped {Stopped}, protected {Protected}, failed {Failed}, shellRestarted {ShellRestarted}",
            approvedPlan.ApplicationId, release.Stopped.Select(p => p.Name).ToArray(), release.Protected.Select(p => p.Name).ToArray(), release.Failed.Select(p => p.Name).ToArray(), release.ShellRestarted);
        // A toast appears only when something was stopped; a run in which every attempt failed is
        // logged but not announced.
        if (release.ReleasedAnything)
            _toasts?.Show($"Closed {Describe(release.Stopped)} to unlock files", release.ShellRestarted ? "Windows Explorer was restarted." : null, ToastKind.Info);
    }

    /// <summary>
    /// One process gives its name alone; five give "5 programs (a, b, c…)", listing at most three
    /// names and adding an ellipsis only beyond three.
    /// </summary>
    private static string Describe(IReadOnlyList<LockingProcess> stopped)
        => stopped.Count == 1 ? stopped[0].Name : $"{stopped.Count} programs ({string.Join(", ", stopped.Take(3).Select(p => p.Name))}{(stopped.Count > 3 ? "…" : "")})";
}
