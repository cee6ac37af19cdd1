using ZalsaNia.Core.Removal;

namespace ZalsaNia.Core.Detection;

/// <summary>A program gone from the installed list that the user partly removed
/// themselves, with the leftovers still on disk. Fires only on the remove
/// transition.</summary>
public sealed record OutsideUninstallDetection(
    InstalledApplication RemovedApp,
    RemovalPlan Leftovers);
