using System.Collections.Immutable;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Applications;

namespace ZalsaNia.Core.Removal;

/// <summary>The outcome of resuming one interrupted uninstall.</summary>
/// <param name="Application">The application the resumed run concerned.</param>
/// <param name="VerifiedRemoved">
/// <see langword="true"/> when the application is absent after resuming — the
/// normal case, since the queue was persisted before the native step ran.
/// </param>
/// <param name="QuarantinedCount">How many leftovers were then cleaned up.</param>
public sealed record ResumeItem(
    InstalledApplication Application,
    bool VerifiedRemoved,
    int QuarantinedCount);

/// <summary>The result of resuming any interrupted uninstalls.</summary>
/// <param name="Items">One entry per application the resume handled.</param>
public sealed record ResumeResult(ImmutableArray<ResumeItem> Items)
{
    /// <summary>How many applications were resumed.</summary>
    public int Total => Items.Length;

    /// <summary>How many came back verified as removed.</summary>
    public int VerifiedRemovedCount => Items.Count(i => i.VerifiedRemoved);

    /// <summary>How many leftovers were cleaned up across every resumed application.</summary>
    public int QuarantinedTotal => Items.Sum(i => i.QuarantinedCount);
}

/// <summary>
/// Resumes an interrupted uninstall — the flow that picks up where it was
/// interrupted, so an uninstall killed mid-way still gets finished safely next
/// launch.
/// </summary>
/// <param name="store">Where interrupted uninstalls are recorded.</param>
/// <param name="inventory">The live inventory, used to check whether each is still present.</param>
/// <param name="scanner">The leftover scanner.</param>
/// <param name="sharedGuard">The shared-component guard applied before cleanup.</param>
/// <param name="orchestrator">The quarantining executor.</param>
/// <remarks>
/// <para>
/// The queue is cleared once the work ends, whether it finished, was cancelled
/// or failed, so each recorded uninstall is resumed at most once.
/// </para>
/// </remarks>
public sealed class ResumeCoordinator
{
    private readonly IPendingUninstallStore _store;
    private readonly ApplicationInventory _inventory;
    private readonly LeftoverScanner _scanner;
    private readonly SharedComponentGuard _sharedGuard;
    private readonly UninstallOrchestrator _orchestrator;

    /// <summary>Builds the coordinator.</summary>
    /// <param name="store">Where interrupted uninstalls are recorded.</param>
    /// <param name="inventory">The live inventory.</param>
    /// <param name="scanner">The leftover scanner.</param>
    /// <param name="sharedGuard">The shared-component guard.</param>
    /// <param name="orchestrator">The quarantining executor.</param>
    public ResumeCoordinator(
        IPendingUninstallStore store,
        ApplicationInventory inventory,
        LeftoverScanner scanner,
        SharedComponentGuard sharedGuard,
        UninstallOrchestrator orchestrator)
    {
        _store = store;
        _inventory = inventory;
        _scanner = scanner;
        _sharedGuard = sharedGuard;
        _orchestrator = orchestrator;
    }

    /// <summary>Resumes every recorded uninstall.</summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>One <see cref="ResumeItem"/> per application handled.</returns>
    public async Task<ResumeResult> RunAsync(CancellationToken ct = default)
    {
        // The whole queue is read once up front; entries recorded while this runs are not seen
        // here but are still erased by the clear in the finally block.
        var pending = await _store.ListAsync(ct).ConfigureAwait(false);
        // Capacity matches the queue, but a cancelled run leaves fewer items than pending entries,
        // so the result can be shorter than the queue that was cleared.
        var items = ImmutableArray.CreateBuilder<ResumeItem>(pending.Count);

        try
        {
            foreach (var entry in pending)
            {
                // Cancellation is checked only between entries; an entry already inside
                // ExecuteAsync relies on that call honouring the token.
                if (ct.IsCancellationRequested)
                {
                    // Breaking out still runs the finally block, so entries never reached are
                    // cleared without being resumed.
                    break;
                }

                var app = entry.Application;

                // Presence is judged by inventory ID, compared case-insensitively, not by display
                // name or install path.
                if (IsStillInstalled(app))
                {
                    // The native uninstaller did not get as far as removing it —
                    // nothing to clean up from here.
                    items.Add(new ResumeItem(app, VerifiedRemoved: false, 0));
                    continue;
                }

                // The guard runs on every scan before execution, so shared components are
                // downgraded before the orchestrator sees them.
                var plan = _sharedGuard.Apply(_scanner.Scan(app));
                var report = await _orchestrator.ExecuteAsync(plan, ct).ConfigureAwait(false);
                // The count is the orchestrator's removed entries, so held-back or failed actions
                // do not add to it.
                items.Add(new ResumeItem(app, VerifiedRemoved: true, report.Removed.Length));
            }
        }
        finally
        {
            // Cleared in a finally block, so the queue is emptied even when the
            // resume is cancelled or fails.
            await _store.ClearAsync(CancellationToken.None).ConfigureAwait(false);
        }

        // When the clear in the finally block throws, that exception replaces any earlier one and
        // no result is returned.
        return new ResumeResult(items.ToImmutable());
    }

    private bool IsStillInstalled(InstalledApplication application)
    {
        // The inventory is enumerated afresh on each call, so each entry sees the machine's
        // current state rather than a cached list.
        return _inventory.Enumerate()
            .Any(a => string.Equals(a.Id, application.Id, StringComparison.OrdinalIgnoreCase));
    }
}
