using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Snapshots;

namespace ZalsaNia.Core.Removal;

/// <summary>
/// Builds, previews, and executes a removal plan from changes captured by
/// traced installation.
/// </summary>
/// <param name="store">The snapshot store the traced install already wrote.</param>
/// <param name="orchestrator">The quarantining executor.</param>
/// <param name="sharedGuard">Applied to every plan this produces before it is handed back.</param>
/// <remarks>
/// <para>
/// This is the bridge between what a traced install recorded and what the
/// removal pipeline already knows how to execute.
/// </para>
/// <para>
/// <b>Previewing is not exposed separately on this type.</b> <see cref="BuildPlanAsync"/>
/// is the whole of the preview — it performs no destructive work and persists
/// nothing, so calling it twice has the same effect as calling it once. A caller
/// that wants to show the user what a removal would do calls
/// <see cref="BuildPlanAsync"/>, renders the <see cref="RemovalPlan"/>, and asks
/// for confirmation before calling <see cref="QuarantineAsync"/> with the same
/// plan.
/// </para>
/// </remarks>
public sealed class TraceUninstaller
{
    private readonly ISnapshotStore _store;
    private readonly UninstallOrchestrator _orchestrator;
    private readonly SharedComponentGuard _sharedGuard;

    /// <summary>Builds the uninstaller.</summary>
    /// <param name="store">Where traced snapshots are loaded from.</param>
    /// <param name="orchestrator">The quarantining executor.</param>
    /// <param name="sharedGuard">The shared-component guard.</param>
    public TraceUninstaller(
        ISnapshotStore store,
        UninstallOrchestrator orchestrator,
        SharedComponentGuard sharedGuard)
    {
        _store = store;
        _orchestrator = orchestrator;
        _sharedGuard = sharedGuard;
    }

    /// <summary>
    /// Loads a captured trace and turns it into a plan a user can review — and
    /// can approve or decline — before any destructive step runs.
    /// </summary>
    /// <param name="traceId">The trace to build a plan for.</param>
    /// <param name="label">A short description of the plan, shown to the user.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>
    /// The plan, or <c>null</c> when no trace with that ID is recorded — a missing
    /// trace is a recoverable condition for the caller, not an exception.
    /// </returns>
    public async Task<RemovalPlan?> BuildPlanAsync(
        long traceId,
        string label,
        CancellationToken ct = default)
    {
        // The label is required before the store is touched, so a bad label fails even for a trace
        // that does not exist.
        ArgumentException.ThrowIfNullOrWhiteSpace(label);

        var snapshot = await _store.GetAsync(traceId, ct).ConfigureAwait(false);

        if (snapshot is null)
        {
            return null;
        }

        // The plan is built only from the stored snapshot, never from the live machine, so items
        // are limited to what the trace recorded.
        var diff = new SnapshotDiff(snapshot.RegistryEntries, snapshot.FileSystemEntries);
        var plan = RemovalPlanner.FromDiff(label, diff);
        // The guard is applied before the plan is returned, so a plan shown for preview already
        // carries its shared-component downgrades.
        return _sharedGuard.Apply(plan);
    }

    /// <summary>
    /// Executes a previously built plan.
    /// </summary>
    /// <param name="plan">The plan to execute — its approved actions, not any others.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The completed report.</returns>
    /// <remarks>
    /// The caller is expected to have shown <paramref name="plan"/> to the user
    /// and received approval first. Nothing here re-reads the trace or can be
    /// pointed at a different set of paths — the plan is the whole of what will
    /// be deleted.
    /// </remarks>
    public Task<UninstallReport> QuarantineAsync(RemovalPlan plan, CancellationToken ct = default)
    {
        // No guard runs here; the plan is executed exactly as passed in, so a plan built elsewhere
        // reaches the orchestrator unscreened.
        return _orchestrator.ExecuteAsync(plan, ct);
    }

    /// <summary>
    /// Builds and immediately executes a plan, for callers that have already
    /// obtained their own confirmation and want a single call.
    /// </summary>
    /// <param name="traceId">The trace to remove.</param>
    /// <param name="label">A description of the plan.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The report, or <c>null</c> when no trace with that ID is recorded.</returns>
    public async Task<UninstallReport?> RemoveByTraceAsync(
        long traceId,
        string label,
        CancellationToken ct = default)
    {
        // The same plan object is built and executed with no chance for review in between, which
        // is why this is only for callers with prior confirmation.
        var plan = await BuildPlanAsync(traceId, label, ct).ConfigureAwait(false);
        // A missing trace yields null rather than an empty report, keeping "nothing recorded"
        // distinct from "nothing removed".
        return plan is null ? null : await QuarantineAsync(plan, ct).ConfigureAwait(false);
    }
}
