using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Removal;

/// <summary>
/// The final status of an uninstall run through the application's own uninstaller.
/// </summary>
public enum UninstallFlowStatus
{
    /// <summary>
    /// Only Removed confirms the app is gone. StillPresent means the uninstaller returned but the
    /// app was still detected.
    /// </summary>
    Removed = 0,
    StillPresent = 1,
    RebootRequired = 2,
    NoUninstaller = 3,
    UninstallerFailed = 4,
    TimedOut = 5,
    Cancelled = 6,
}
