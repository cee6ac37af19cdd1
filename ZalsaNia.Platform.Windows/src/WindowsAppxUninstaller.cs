using ZalsaNia.Core.Appx;

namespace ZalsaNia.Platform.Windows;

/// <summary>Removes a package for the current user via <c>PackageManager.RemovePackageAsync</c>. A
/// package not installed for the user is <see cref="AppxRemovalOutcome.NotFound"/>; a cancelled
/// removal throws <see cref="OperationCanceledException"/>; any other failure folds in as
/// <see cref="AppxRemovalOutcome.Failed"/>.</summary>
public sealed class WindowsAppxUninstaller : IAppxUninstaller
{
    public async Task<AppxRemovalResult> RemoveAsync(string fullName, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fullName);

        try
        {
            var manager = new global::Windows.Management.Deployment.PackageManager();
            // Already removed, for example from the other list: there is nothing left to remove.
            // An empty user SID means the current user.
            if (manager.FindPackageForUser(string.Empty, fullName) is null)
            {
                return new AppxRemovalResult(AppxRemovalOutcome.NotFound, null);
            }

            // Cancelling the token cancels the WinRT operation through AsTask. That surfaces as
            // OperationCanceledException, which is rethrown below.
            var deployment = await manager
                                   .RemovePackageAsync(fullName)
                                   .AsTask(ct)
                                   .ConfigureAwait(false);

            // Success is judged only by an empty ErrorText on the deployment result.
            return string.IsNullOrEmpty(deployment.ErrorText)
                       ? new AppxRemovalResult(AppxRemovalOutcome.Completed, null)
                       : new AppxRemovalResult(AppxRemovalOutcome.Failed, deployment.ErrorText);
        }
        catch (OperationCanceledException)
        {
            // Re-throw, don't fold into a Failed result: a silent Failed looks like a successful
            // attempt that didn't work, when really the work was abandoned.
            throw;
        }
        catch (Exception ex)
        {
            return new AppxRemovalResult(AppxRemovalOutcome.Failed, ex.Message);
        }
    }
}
