using System.Collections.Immutable;

namespace ZalsaNia.Core.Removal;

/// <summary>Outcome of one application within a forced batch removal.</summary>
public sealed record BatchForcedUninstallItem(
    InstalledApplication Application,
    bool Succeeded,
    int QuarantinedCount);

/// <summary>Per-application results of a forced batch removal.</summary>
public sealed record BatchForcedUninstallResult(ImmutableArray<BatchForcedUninstallItem> Items)
{
    public int AppCount => Items.Length;

    /// <summary>
    /// Summed over all items, whether or not each succeeded, and zero for an empty batch.
    /// </summary>
    public int TotalQuarantined => Items.Sum(i => i.QuarantinedCount);
}
