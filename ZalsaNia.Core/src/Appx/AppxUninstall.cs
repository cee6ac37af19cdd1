using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Appx;

/// <summary>One removal through the new manager: a restore point first,
/// then the package removal. No Hunter/leftover scan — AppX cleans up its
/// own per-user state.</summary>
public sealed class AppxUninstallCoordinator
{
    private readonly IAppxInventory _inventory;
    private readonly IAppxUninstaller _uninstaller;
    private readonly IRestorePointService _restorePoints;
    private readonly IClock _clock;

    public AppxUninstallCoordinator(
        IAppxInventory inventory,
        IAppxUninstaller uninstaller,
        IRestorePointService restorePoints,
        IClock clock)
    {
        _inventory = inventory;
        _uninstaller = uninstaller;
        _restorePoints = restorePoints;
        _clock = clock;
    }

    public async Task<AppxUninstallResult> RemoveAsync(AppxPackage package, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        // The timestamp is taken before the restore point is created, so RanAt marks when the
        // request started, not when the removal ended.
        var ranAt = _clock.UtcNow;

        // Checkpoint before any change to the system.
        var restorePoint = await _restorePoints.CreateAsync(
            $"ZalsaNia: before removing {package.DisplayName}", ct).ConfigureAwait(false);

        // This runs only after CreateAsync returns. If creating the restore point throws, the
        // package is never touched.
        var removal = await _uninstaller.RemoveAsync(package.FullName, ct).ConfigureAwait(false);
        // A Completed report is checked against a fresh inventory listing, and a package that
        // still shows up is StillPresent. NotFound counts as removed because the package is
        // already gone.
        var status = removal.Outcome switch
        {
            AppxRemovalOutcome.Completed => IsStillInstalled(package.FullName)
                ? AppxUninstallStatus.StillPresent
                : AppxUninstallStatus.Removed,
            AppxRemovalOutcome.NotFound => AppxUninstallStatus.Removed,
            _ => AppxUninstallStatus.RemoveFailed,
        };

        return new AppxUninstallResult(package.FullName, status, restorePoint, ranAt);
    }

    /// <summary>
    /// Each call re-reads the whole inventory. Names are compared case-insensitively.
    /// </summary>
    private bool IsStillInstalled(string fullName) =>
        _inventory.List().Any(p => string.Equals(p.FullName, fullName, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Outcome of a removal request. On a non-finished operation
/// <see cref="Error"/> carries the manager's reason text.</summary>
public sealed record AppxRemovalResult(AppxRemovalOutcome Outcome, string? Error);
