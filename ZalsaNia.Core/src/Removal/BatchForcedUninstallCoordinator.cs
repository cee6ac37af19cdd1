using System.Collections.Immutable;

namespace ZalsaNia.Core.Removal;

/// <summary>
/// Forcibly uninstalls several (already-confirmed) applications back to back: for each one it
/// builds the broad vendor-wide <see cref="RemovalPlan"/> and executes it.
/// A per-item failure is recorded and the batch continues.
/// </summary>
public sealed class BatchForcedUninstallCoordinator
{
    private readonly ForcedUninstaller _forcedUninstaller;
    private readonly UninstallOrchestrator _orchestrator;
    private readonly PlanLockReleaser? _lockReleaser;

    public BatchForcedUninstallCoordinator(
        ForcedUninstaller forcedUninstaller,
        UninstallOrchestrator orchestrator,
        PlanLockReleaser? lockReleaser = null)
    {
        _forcedUninstaller = forcedUninstaller;
        _orchestrator = orchestrator;
        _lockReleaser = lockReleaser;
    }

    /// <summary>Forcibly uninstalls each application, in order, skipping nothing on item failure.</summary>
    public async Task<BatchForcedUninstallResult> RunAsync(
        IReadOnlyList<InstalledApplication> applications,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(applications);

        var items = ImmutableArray.CreateBuilder<BatchForcedUninstallItem>();
        foreach (var application in applications)
        {
            // Cancellation is checked only between applications; an item already started runs
            // until its own awaits observe the token.
            if (ct.IsCancellationRequested)
            {
                break;
            }

            try
            {
                // A throw from building the plan, releasing locks or executing, other than
                // cancellation, records the application as failed and the batch goes on.
                var plan = _forcedUninstaller.BuildPlan(application);
                if (_lockReleaser is not null)
                {
                    // Locks are released before execution so the orchestrator finds the plan's
                    // targets free to remove.
                    await _lockReleaser.ReleaseForAutoAsync(plan, ct).ConfigureAwait(false);
                }
                var report = await _orchestrator.ExecuteAsync(plan, ct).ConfigureAwait(false);
                // An item is recorded only after its plan executes; a cancelled item leaves no
                // entry, so AppCount can be less than the input count.
                items.Add(new BatchForcedUninstallItem(application, report.Succeeded, report.Removed.Length));
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                items.Add(new BatchForcedUninstallItem(application, Succeeded: false, QuarantinedCount: 0));
            }
        }

        return new BatchForcedUninstallResult(items.ToImmutable());
    }
}
