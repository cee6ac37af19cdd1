/*
 * Asks whether to download and install an offered version, and reports the up-to-date,
 * check-failure and download-failure outcomes through message dialogs.
 */
using ZalsaNia.App.ViewModels;

namespace ZalsaNia.App;

/// <summary>
/// Concrete <see cref="IUpdateDialogs"/>: update prompt and result messages via <see cref="MessageDialog"/>.
/// </summary>
internal sealed class MessageBoxUpdateDialogs : IUpdateDialogs
{
    public Task<bool> ConfirmUpdateAsync(Version version)
    {
        const string body = "Download and install it now? The installer will replace your current version (you may be prompted to allow it).";
        // The version is formatted into the title with Version.ToString; e.g. 2.3.1 gives "Version
        // 2.3.1 is available".
        return Task.FromResult(MessageDialog.Confirm($"Version {version} is available", body, "Download & install"));
    }

    public void ShowUpToDate() => MessageDialog.Inform("Updates", "You're on the latest version.");

    public void ShowCheckFailed() => MessageDialog.Inform("Updates", "Couldn't check for updates right now. Please check your internet connection and try again later.");

    public void ShowDownloadFailed() => MessageDialog.Inform("Updates", "The update couldn't be downloaded. Please try again, or download it from the releases page.");
}
