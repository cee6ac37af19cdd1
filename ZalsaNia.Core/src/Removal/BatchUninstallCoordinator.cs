using System.Collections.Immutable;

namespace ZalsaNia.Core.Removal;

/// <summary>
/// Uninstalls several (already-confirmed) applications back to back: for each one it runs the
/// MSI uninstaller when applicable, then independently discovers leftover files/folders,
/// registry keys, and shortcuts and removes them via the recycle bin, and finally removes
/// any identifiable Appx/MSIX package for the application. Failures on one application are
/// recorded and the batch continues.
/// </summary>
public sealed class BatchUninstallCoordinator
{
    private readonly UninstallCoordinator _coordinator;
    private readonly UninstallOrchestrator _orchestrator;
    private readonly PlanLockReleaser? _lockReleaser;

    public BatchUninstallCoordinator(
        UninstallCoordinator coordinator,
        UninstallOrchestrator orchestrator,
        PlanLockReleaser? lockReleaser = null)
    {
        _coordinator = coordinator;
        _orchestrator = orchestrator;
        _lockReleaser = lockReleaser;
    }

    /// <summary>Uninstalls each application, in order, skipping nothing on item failure.</summary>
    public async Task<BatchUninstallResult> RunAsync(
        IReadOnlyList<InstalledApplication> applications,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(applications);

        // Capacity is the input count, but fewer items are added when cancellation stops the loop
        // early.
        var items = ImmutableArray.CreateBuilder<BatchUninstallItem>(applications.Count);
        foreach (var application in applications)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            BatchUninstallItem item;
            UninstallFlowResult? flow = null;
            try
            {
                // The flow runs the uninstaller and discovers leftovers; its status is kept even
                // if leftover removal removes nothing.
                flow = await _coordinator.RunAsync(application, ct).ConfigureAwait(false);
                if (_lockReleaser is not null)
                {
                    // Leftovers are unlocked first so the orchestrator's removals are not blocked
                    // by open handles.
                    await _lockReleaser.ReleaseForAutoAsync(flow.Leftovers, ct).ConfigureAwait(false);
                }
                var report = await _orchestrator.ExecuteAsync(flow.Leftovers, ct).ConfigureAwait(false);
                // Status comes from the flow, not the leftover report; the count is how many
                // leftovers the report says were removed.
                item = new BatchUninstallItem(application, flow.Status, report.Removed.Length);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the batch without recording the in-progress application.
                break;
            }
            catch (Exception)
            {
                // Any other failure is recorded and the batch goes on: a throw from the uninstaller
                // run counts as UninstallerFailed, one from leftover removal keeps the flow's status.
                item = new BatchUninstallItem(application, flow?.Status ?? UninstallFlowStatus.UninstallerFailed, 0);
            }

            items.Add(item);
        }

        return new BatchUninstallResult(items.ToImmutable());
    }
}
