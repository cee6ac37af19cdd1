using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalsaNia.App.Telemetry;
using ZalsaNia.Core.Appx;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Runs a single or bulk Store app uninstall end-to-end — confirm →
/// run → result → telemetry — keeping
/// <see cref="AppxUninstallCoordinator"/> itself UI-free.
/// Bulk removal goes one package at a time, each one's own result
/// feeding its own telemetry record; the caller gives one summary per
/// batch.
/// </summary>
public sealed class StoreUninstallService
{
    private readonly AppxUninstallCoordinator _coordinator;
    private readonly IWindowsAppsDialogs _dialogs;
    private readonly IUninstallProgress _uninstallProgress;
    private readonly IUninstallTelemetry _telemetry;

    public StoreUninstallService(
        AppxUninstallCoordinator coordinator,
        IWindowsAppsDialogs dialogs,
        IUninstallProgress uninstallProgress,
        IUninstallTelemetry telemetry)
    {
        _coordinator = coordinator;
        _dialogs = dialogs;
        _uninstallProgress = uninstallProgress;
        _telemetry = telemetry;
    }

    /// <summary>
    /// Returns <c>true</c> once a removal has been run and its result
    /// shown. A non-removable package or a declined confirm returns
    /// <c>false</c> without running anything.
    /// </summary>
    public async Task<bool> UninstallAsync(AppxPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        // The confirm is skipped for a non-removable package, so the user is never asked about
        // something that can't be removed.
        if (!package.IsRemovable || !await _dialogs.ConfirmAsync(package))
            return false;

        // The false argument and the work delegate are passed through unchanged; the progress
        // display owns running the removal.
        var result = await _uninstallProgress.RunAsync(
            package.DisplayName,
            false,
            () => _coordinator.RemoveAsync(package));

        _dialogs.ShowResult(result);
        // A null batch size marks a single removal apart from bulk ones.
        _telemetry.Report(Record(package, result.Succeeded ? "removed" : "failed", result.RestorePoint.Created, batchSize: null));
        return true;
    }

    /// <summary>
    /// Removes each removable package on its own, with one telemetry
    /// record per package, and returns how many were removed and how
    /// many failed.
    /// </summary>
    public async Task<(int Removed, int Failed)> UninstallManyAsync(IReadOnlyList<AppxPackage> packages)
    {
        ArgumentNullException.ThrowIfNull(packages);

        int removed = 0, failed = 0;
        // Non-removable packages are skipped silently and counted as neither removed nor failed,
        // so Removed plus Failed can be less than packages.Count.
        foreach (var package in packages.Where(p => p.IsRemovable))
        {
            // Bulk removal calls the coordinator directly, with no confirm, progress or
            // per-package result dialog.
            var result = await _coordinator.RemoveAsync(package);
            if (result.Succeeded) removed++; else failed++;
            // BatchSize is the count handed in, skipped packages included; e.g. 5 packages with 2
            // non-removable give 3 records, each with BatchSize 5.
            _telemetry.Report(Record(package, result.Succeeded ? "removed" : "failed", result.RestorePoint.Created, batchSize: packages.Count));
        }
        return (removed, failed);
    }

    private static UninstallTelemetryRecord Record(AppxPackage package, string outcome,
        bool restorePointCreated, int? batchSize) =>
        new(UninstallActionKind.Appx, outcome, Guid.NewGuid())
        {
            TargetName = package.DisplayName,
            TargetPublisher = package.Publisher,
            TargetVersion = package.Version,
            TargetId = package.FullName,
            RestorePointCreated = restorePointCreated,
            BatchSize = batchSize,
            UploadFailureLog = false,
        };
}
