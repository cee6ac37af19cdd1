/*
 * Pairs one AppX removal's verified status with the restore point taken before it and its start
 * time.
 */
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Appx;

/// <summary>Verified outcome of an AppX uninstall.</summary>
public sealed record AppxUninstallResult(
    string FullName,
    AppxUninstallStatus Status,
    RestorePointResult RestorePoint,
    System.DateTimeOffset RanAt)
{
    public bool Succeeded => Status == AppxUninstallStatus.Removed;
}
