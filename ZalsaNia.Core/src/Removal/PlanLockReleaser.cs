/*
 * Collects the file targets of a removal plan and asks the lock releaser to free them. Auto
 * release uses the plan's auto-removable actions, and approved release uses every action except
 * Shared ones. Both reduce to a distinct, case-insensitive list of non-blank file paths; registry
 * actions are ignored.
 */
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Removal;

public sealed class PlanLockReleaser
{
    private ILockReleaser _releaser;
    public PlanLockReleaser(ILockReleaser releaser)
    {
        this._releaser = releaser;

    }

    public Task<LockReleaseResult> ReleaseForAutoAsync(RemovalPlan plan, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return ReleaseAsync(plan.AutoRemovable, ct);
    }

    public Task<LockReleaseResult> ReleaseForApprovedAsync(RemovalPlan plan, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        return ReleaseAsync(plan.Actions.Where(a => a.Confidence != Confidence.Shared), ct);
    }

    public async Task<LockReleaseResult> ReleaseAsync(IEnumerable<RemovalAction> actions, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actions);

        var paths = actions
            .OfType<FileRemoval>()
            .Select(a => a.Target.FullPath)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // With no file paths, the releaser is never called.
        if (paths.Length == 0)
            return LockReleaseResult.Empty;

        try
        {
            return await this._releaser.ReleaseAsync(paths, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Any failure other than cancellation yields the empty result instead of propagating,
            // so callers see it as nothing released.
            return LockReleaseResult.Empty;
        }
    }
}
