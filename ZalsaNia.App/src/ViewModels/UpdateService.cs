/*
 * Runs one update check and turns the result into a dialog. An available release with a latest
 * entry is confirmed, then downloaded and launched; any other result reports either up to date or
 * a failed check.
 */
using ZalsaNia.Core.Updates;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Real <see cref="IUpdateService"/>: drives the core <see cref="UpdateChecker"/> and surfaces the
/// result to the user.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private readonly UpdateChecker _checker;
    private readonly IUpdateInstaller _installer;
    private readonly IUpdateDialogs _dialogs;

    public UpdateService(UpdateChecker checker, IUpdateInstaller installer, IUpdateDialogs dialogs)
    {
        _checker = checker;
        _installer = installer;
        _dialogs = dialogs;
    }

    /// <summary>Checks the manifest and tells the user the outcome.</summary>
    public async Task CheckForUpdatesAsync()
    {
        var result = await _checker.CheckAsync();
        // A null result, or an available update with no latest entry, falls through to the
        // failed-check message below.
        if (result?.Availability == UpdateAvailability.UpdateAvailable && result.Latest is { } latest)
        {
            if (!await _dialogs.ConfirmUpdateAsync(latest.Version))
            {
                return;
            }

            try
            {
                await _installer.DownloadAndLaunchAsync(latest);
            }
            catch
            {
                // Any exception from download or launch ends here, so the caller sees only this
                // dialog.
                _dialogs.ShowDownloadFailed();
            }

            return;
        }

        if (result?.Availability == UpdateAvailability.UpToDate)
        {
            _dialogs.ShowUpToDate();
        }
        else
        {
            _dialogs.ShowCheckFailed();
        }
    }
}
