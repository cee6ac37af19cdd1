using System.Collections.Immutable;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Removal;

/// <summary>
/// Executes a <see cref="RemovalPlan"/> as a short-lived COORDINATOR. It runs no worker loop:
/// the calling UI view model owns a request's lifecycle (a join/cancel hop per operation would
/// add nothing here - we simply await quarantine/restore/delete and block for Windows' native
/// dialogs), so each public entry below is an ordinary awaitable that the view model invokes
/// directly.
///
/// Removal is QUARANTINE-FIRST, never destructive: every selected item is moved into a
/// recoverable quarantine bin. If any move fails part-way the
/// run auto-ROLLS BACK - everything already quarantined is restored - and reports a clear
/// per-item failure rather than half-removing an application.
/// </summary>
public sealed class UninstallOrchestrator
{
    private readonly IQuarantineStore store;
    private readonly IClock clock;

    public UninstallOrchestrator(IQuarantineStore store, IClock clock)
    {
        this.store = store;
        this.clock = clock;
    }

    /// <summary>
    /// Removes every confidently-attributed (auto-removable) item. Any item left in the plan is
    /// surfaced in the report as <see cref="UninstallReport.Skipped"/> for a later,
    /// user-approved pass. If nothing is auto-removable, returns a successful no-op report
    /// rather than forcing the UI to gate on the count itself.
    /// </summary>
    public Task<UninstallReport> ExecuteAsync(RemovalPlan plan, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // AutoRemovable is snapshotted here, so the plan's sequence is read once before any item
        // is quarantined; whatever is not auto-removable becomes the Skipped list.
        var toRemove = plan.AutoRemovable.ToImmutableArray();
        var skipped = plan.Actions.Where(a => !a.IsAutoRemovable).ToImmutableArray();

        return RunAsync(plan.ApplicationId, toRemove, skipped, ct);
    }

    /// <summary>
    /// Removes the plan's approved items - everything EXCEPT the shared-library tier - and
    /// reports the shared items as skipped. A plan whose only tier is shared yields a
    /// successful no-op result rather than forcing a UI gate on the count itself.
    /// </summary>
    public Task<UninstallReport> ExecuteApprovedAsync(RemovalPlan plan, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // The two filters partition Actions on the same predicate, so every action lands in
        // exactly one of toRemove or skipped. A plan of only Shared items runs an empty loop and
        // reports success.
        var toRemove = plan.Actions.Where(a => a.Confidence != Confidence.Shared).ToImmutableArray();
        var skipped = plan.Actions.Where(a => a.Confidence == Confidence.Shared).ToImmutableArray();

        return RunAsync(plan.ApplicationId, toRemove, skipped, ct);
    }

    private async Task<UninstallReport> RunAsync(
        string applicationId,
        ImmutableArray<RemovalAction> toRemove,
        ImmutableArray<RemovalAction> skipped,
        CancellationToken ct)
    {
        // Taken once before any work, so success and failure reports carry the same start time
        // however long the moves take.
        var ranAt = clock.UtcNow;
        // Records each completed move together with its token in order; this list is the only
        // record rollback has of what to undo, so an item is added only after QuarantineAsync
        // returns.
        var quarantined = new List<(RemovalAction Action, QuarantineToken Token)>();
        // Targets already gone from the machine: nothing to move, so they are skipped, not failures.
        var gone = new List<RemovalAction>();

        try
        {
            foreach (var action in toRemove)
            {
                // Checked between items, so a cancel stops before the next move and lands in the
                // catch, where everything already moved is restored.
                ct.ThrowIfCancellationRequested();

                // What lies inside a folder already moved in this run went with it, so it is
                // removed without a move of its own (its path no longer exists).
                if (InsideMovedFolder(action, quarantined))
                    continue;

                try
                {
                    var token = await store.QuarantineAsync(action, ct).ConfigureAwait(false);
                    quarantined.Add((action, token));
                }
                catch (FileNotFoundException)
                {
                    gone.Add(action);
                }
            }

            return new UninstallReport(
                applicationId,
                Succeeded: true,
                Removed: toRemove.RemoveRange(gone),
                Skipped: skipped.AddRange(gone),
                FailureReason: null,
                ranAt)
            {
                // PendingReboot, in quarantine order: only items whose token reports that
                // the removal completes at reboot.
                PendingReboot = [.. quarantined.Where(q => q.Token.CompletesAtReboot).Select(q => q.Action)],
            };
        }
        catch (Exception ex)
        {
            // Rollback sees only items whose QuarantineAsync returned. An item whose move threw
            // has no token and is not restored here.
            var notRestored = await RollbackAsync(quarantined).ConfigureAwait(false);

            // The cancel text promises a full restore, so it is cut short when some restores failed.
            var failure = ex is OperationCanceledException && notRestored.Length > 0 ? "Run cancelled." : Describe(ex);
            if (notRestored.Length > 0)
            {
                // An uncertain restore is SURFACED, never swallowed - each entry still sits in
                // the quarantine bin and can be restored from there.
                failure += $" Warning: {notRestored.Length} item(s) could not be restored during rollback; " +
                           "they remain in quarantine and can be restored manually from the Quarantine browser.";
            }

            // On failure Removed lists only the items that could not be restored, which are still
            // out of place. For example, 3 moved and 1 failed restore gives Removed of length 1
            // with Succeeded false.
            return new UninstallReport(
                applicationId,
                Succeeded: false,
                Removed: notRestored,
                Skipped: skipped,
                FailureReason: failure,
                ranAt);
        }
    }

    /// <summary>
    /// Restores everything quarantined so far, newest first so chained deletions
    /// unwind in the right order. Runs regardless of the executing caller's cancellation
    /// (<see cref="CancellationToken.None"/> - rolling back a half-applied uninstall is not
    /// something the UI's Cancel should be able to interrupt). Returns the entries whose
    /// restore ALSO failed - rather than swallowing that second failure - so the caller can
    /// report exactly which items still need a manual restore from the Quarantine browser.
    /// </summary>
    private async Task<ImmutableArray<RemovalAction>> RollbackAsync(
        List<(RemovalAction Action, QuarantineToken Token)> quarantined)
    {
        var notRestored = ImmutableArray.CreateBuilder<RemovalAction>();

        // Walks from the last index down to 0, so the last item quarantined is the first one
        // restored.
        for (var i = quarantined.Count - 1; i >= 0; i--)
        {
            try
            {
                // CancellationToken.None is used so the caller's already-cancelled token cannot
                // abort the restore it triggered.
                await store.RestoreAsync(quarantined[i].Token, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Best-effort rollback: one item failing to restore must not stop the rest.
                // Collected, not dropped - the caller adds this count to its failure message.
                notRestored.Add(quarantined[i].Action);
            }
        }

        return notRestored.ToImmutable();
    }

    private static bool InsideMovedFolder(RemovalAction action, List<(RemovalAction Action, QuarantineToken Token)> quarantined) =>
        action is FileRemoval file && quarantined.Any(q =>
            q.Action is FileRemoval { Target.IsDirectory: true } folder && IsInside(file.Target.FullPath, folder.Target.FullPath));

    // Windows takes '/' as well as '\' between the parts of a path.
    private static bool IsInside(string path, string folder)
    {
        folder = folder.TrimEnd('\\', '/');
        return path.Length > folder.Length && path[folder.Length] is '\\' or '/'
            && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The cancel text claims a full restore; RunAsync uses it only when every restore succeeded.
    /// </summary>
    private static string Describe(Exception ex) =>
        ex is OperationCanceledException
            ? "Run cancelled; all quarantined items were restored."
            : ex.Message;
}
