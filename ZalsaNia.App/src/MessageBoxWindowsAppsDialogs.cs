/*
 * Confirms removal of one or several Store packages and reports the outcome, each through a
 * blocking message dialog. Single results map the status to a sentence and add a note whenever no
 * restore point was created. Batch results report only the removed and failed counts.
 */
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core;
using ZalsaNia.Core.Appx;

namespace ZalsaNia.App;

/// <summary>
/// Concrete <see cref="IWindowsAppsDialogs"/>: a confirmation and result messages via <see cref="MessageDialog"/>.
/// Windows' own removal is reversible via the Microsoft Store, so the confirmation is not destructive.
/// </summary>
internal sealed class MessageBoxWindowsAppsDialogs : IWindowsAppsDialogs
{
    public Task<bool> ConfirmAsync(AppxPackage package)
    {
        const string body = "This uses Windows' own removal for Store/UWP apps (a System Restore point is attempted first). You can reinstall it later from the Microsoft Store.";
        return Task.FromResult(MessageDialog.Confirm($"Uninstall “{package.DisplayName}”?", body, "Uninstall"));
    }

    public void ShowResult(AppxUninstallResult result)
    {
        // Any status without a case reads "Unknown result.".
        string body = result.Status switch
        {
            AppxUninstallStatus.Removed => "Removed successfully — the app is no longer installed.",
            AppxUninstallStatus.StillPresent => "Windows reported success, but the app is still listed; it may not have fully removed.",
            AppxUninstallStatus.RemoveFailed => "Windows could not remove this app.",
            _ => "Unknown result.",
        };
        // The outcome name is shown in parentheses, so any result other than Created is surfaced
        // even when the removal itself succeeded.
        if (result.RestorePoint.Outcome != RestorePointOutcome.Created)
        {
            body += $"\n\nNo System Restore point was created ({result.RestorePoint.Outcome}).";
        }

        MessageDialog.Inform("Windows app result", body);
    }

    public Task<bool> ConfirmBatchAsync(int count)
    {
        const string body = "Each is removed with Windows' own Store/UWP removal (a System Restore point is attempted first). They can be reinstalled later from the Microsoft Store.";
        return Task.FromResult(MessageDialog.Confirm($"Uninstall {count} selected Windows app(s)?", body, "Uninstall selected"));
    }

    public void ShowBatchResult(int removed, int failed)
    {
        // Example: removed 3 and failed 0 read "Removed 3 app(s) successfully.", while removed 3
        // and failed 2 read "Removed 3 app(s); 2 could not be removed."
        var body = failed == 0
            ? $"Removed {removed} app(s) successfully."
            : $"Removed {removed} app(s); {failed} could not be removed.";
        MessageDialog.Inform("Windows apps result", body);
    }
}
