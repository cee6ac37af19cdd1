/*
 * Confirms and reports Appx package removal, either singly or as a batch reported as removed and
 * failed counts.
 */
using ZalsaNia.Core.Appx;

namespace ZalsaNia.App.ViewModels;

public interface IWindowsAppsDialogs
{
    Task<bool> ConfirmAsync(AppxPackage package);
    void ShowResult(AppxUninstallResult result);
    Task<bool> ConfirmBatchAsync(int count);
    void ShowBatchResult(int removed, int failed);
}
