using System.Collections.Immutable;

namespace ZalsaNia.Core.Removal;

/// <summary>Outcome of one application within a batch uninstall.</summary>
public sealed record BatchUninstallItem(
    InstalledApplication Application,
    UninstallFlowStatus Status,
    int QuarantinedCount)
{
    /// <summary>True when the application's MSI uninstall succeeded.</summary>
    public bool Removed => Status == UninstallFlowStatus.Removed;
}

/// <summary>Per-application results of a batch uninstall.</summary>
public sealed record BatchUninstallResult(ImmutableArray<BatchUninstallItem> Items)
{
    public int Total => Items.Length;

    public int RemovedCount => Items.Count(i => i.Removed);

    public int RebootRequiredCount => Items.Count(i => i.Status == UninstallFlowStatus.RebootRequired);

    /// <summary>
    /// Every status other than Removed and RebootRequired counts as failed. Example: 5 items, 3
    /// removed, 1 reboot required gives 1 failed.
    /// </summary>
    public int FailedCount => Total - RemovedCount - RebootRequiredCount;

    /// <summary>
    /// Zero for an empty batch, since the sum of no items is zero.
    /// </summary>
    public int QuarantinedTotal => Items.Sum(i => i.QuarantinedCount);
}
