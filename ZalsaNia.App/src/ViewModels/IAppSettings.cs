/*
 * Read-write user preferences: tray behaviour, restore points and prompts around uninstalling,
 * post-install scan depth, which match levels are preselected, monitoring and auto-clean,
 * notification toggles, and quarantine retention, size limit and delete confirmation.
 */
namespace ZalsaNia.App.ViewModels;

public interface IAppSettings
{
    bool MinimizeToTray { get; set; }
    bool CreateRestorePoint { get; set; }
    bool ConfirmBeforeForceUninstall { get; set; }
    bool AutoCloseLockedPrograms { get; set; }
    /// <summary>
    /// Standard or Deep, as defined on the ScanDepth enum.
    /// </summary>
    ScanDepth ScanDepth { get; set; }
    bool PreSelectExact { get; set; }
    bool PreSelectHigh { get; set; }
    bool PreSelectLow { get; set; }
    bool AutoMonitorNewInstalls { get; set; }
    bool AutoCleanSafeOrphans { get; set; }
    bool NotifyLeftovers { get; set; }
    bool NotifyRiskyExtensions { get; set; }
    bool NotifyBundledSoftware { get; set; }
    bool NotifyAppUpdate { get; set; }
    bool NotifyLowDiskSpace { get; set; }
    bool NotifyMonitorLogReady { get; set; }
    bool NotifyQuarantineLimit { get; set; }
    /// <summary>
    /// Retention and SizeLimit each take one of four fixed enum steps, including Never and
    /// Unlimited.
    /// </summary>
    QuarantineRetention Retention { get; set; }
    QuarantineSizeLimit SizeLimit { get; set; }
    bool ConfirmBeforePermanentDelete { get; set; }
}
