using ZalsaNia.Core.Removal;

namespace ZalsaNia.App.Telemetry;

/// <summary>
/// Turns an uninstall status into the outcome text sent with telemetry, and says which outcomes
/// count as failures.
/// </summary>
public static class TelemetryOutcome
{
    /// <summary>
    /// Any status value not listed maps to failed.
    /// </summary>
    public static string From(UninstallFlowStatus status) => status switch
    {
        UninstallFlowStatus.Removed => "removed",
        UninstallFlowStatus.StillPresent => "stillPresent",
        UninstallFlowStatus.RebootRequired => "rebootRequired",
        UninstallFlowStatus.NoUninstaller => "noUninstaller",
        UninstallFlowStatus.UninstallerFailed => "failed",
        UninstallFlowStatus.TimedOut => "timedOut",
        UninstallFlowStatus.Cancelled => "cancelled",
        _ => "failed",
    };

    /// <summary>
    /// Cancelled, rebootRequired, noUninstaller and removed are not failures. rolledBack counts as
    /// a failure even though From never returns it.
    /// </summary>
    public static bool IsFailure(string outcome)
        => outcome is "failed" or "rolledBack" or "stillPresent" or "timedOut";
}
