using System.Collections.Immutable;
using ZalsaNia.Core.Removal;

namespace ZalsaNia.Core.Mru;

/// <summary>
/// Outcome of clearing approved recent-list (MRU) entries — how many lists had at least
/// one entry removed, and how many individual entries went to quarantine.
/// </summary>
public sealed record MruCleanResult(int Lists, int Entries);

/// <summary>
/// Removes approved recent-list entries as quarantine-first registry changes via
/// <see cref="UninstallOrchestrator.ExecuteApprovedAsync"/> — never a direct delete: each
/// entry goes to the quarantine bin first, so it can be restored from the Quarantine browser.
/// </summary>
public sealed class MruCleaner(UninstallOrchestrator orchestrator)
{
    // The uninstall orchestrator keys a plan to one application - the recent lists being
    // cleaned are not tied to a real installed application, so they share one sentinel key
    // whose only significance is "recent-list cleanup" rather than an app id. A readable
    // name rather than a GUID literal, since the value only needs to be stable and
    // distinguishable, not globally unique the way a real ARP subkey name would be.
    private const string MruApplicationId = "windows-registry-mru";

    public async Task<MruCleanResult> CleanAsync(
        IReadOnlyList<MruItem> approved,
        CancellationToken      ct = default)
    {
        ArgumentNullException.ThrowIfNull(approved);

        // Flattens every approved item's actions into one plan, so the whole selection succeeds or
        // rolls back as a single run.
        var actions = approved.SelectMany(i => i.ClearActions).Cast<RemovalAction>().ToImmutableArray();
        // An empty selection returns early without calling the orchestrator, so no report with an
        // empty plan is produced.
        if (actions.Length == 0)
        {
            return new MruCleanResult(0, 0);
        }

        // ExecuteApprovedAsync skips only Shared actions. The scanner builds every action as
        // Exact, so all of them are attempted.
        var report = await orchestrator.ExecuteApprovedAsync(
            new RemovalPlan(MruApplicationId, actions),
            ct).ConfigureAwait(false);

        // A failed run has no per-item subset to count — the report is all-or-nothing,
        // so nothing is credited as cleaned rather than guessing at a partial count.
        return report.Succeeded ? new MruCleanResult(approved.Count, report.Removed.Length) : new MruCleanResult(0, 0);
    }
}
