/*
 * Runs the update check end to end with fakes: a config refreshed to a given release feeds
 * UpdateChecker, which compares it with the installed 1.4.0, and UpdateService then confirms and
 * installs, says up to date, or reports failure. The installer and dialogs append to one shared
 * log, so the joined log shows which calls ran and in what order.
 */
using Xunit;
using ZalsaNia.App;
using ZalsaNia.App.Config;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core.Updates;

namespace ZalsaNia.Tests;

/// <summary>
/// The update check as the program joins it: UpdateService over UpdateChecker over the release the
/// Update section of the config, refreshed for the check, names.
/// </summary>
public sealed class UpdateCheckTests
{
    /// <summary>
    /// 2.1.0 is newer than 1.4.0, so the update is confirmed and then installed; an equal 1.4.0 is
    /// up to date; no version at all makes the check fail.
    /// </summary>
    [Theory]
    [InlineData("2.1.0", "confirm 2.1.0; install 2.1.0 from https://updates.zalsania.invalid/ZalsaNia-2.1.0.exe")]
    [InlineData("1.4.0", "up to date")]
    [InlineData(null, "check failed")]
    public async Task The_config_release_decides_between_offering_the_update_and_saying_so(string? latestVersion, string expected)
    {
        // With a null version the URL reads "ZalsaNia-.exe", but that case expects no install
        // line, so the URL is never used.
        var config = new RefreshingConfig(new AppConfig
        {
            Update = new ConfigUpdate
            {
                LatestVersion = latestVersion,
                DownloadUrl = $"https://updates.zalsania.invalid/ZalsaNia-{latestVersion}.exe",
            },
        });
        var log = new List<string>();
        var service = new UpdateService(
            new UpdateChecker(new ConfigReleaseSource(config), new Version(1, 4, 0)),
            new RecordingInstaller(log),
            new RecordingDialogs(log));

        await service.CheckForUpdatesAsync();

        Assert.Equal(expected, string.Join("; ", log));
    }

    /// <summary>Holds the config of the start, which names no release, until a refresh brings the newer one.</summary>
    private sealed class RefreshingConfig(AppConfig fetched) : IConfigService
    {
        /// <summary>
        /// A fresh AppConfig names no release, so the 2.1.0 case only logs a confirm if the check
        /// refreshes before it reads.
        /// </summary>
        public AppConfig Current { get; private set; } = new();

        /// <summary>
        /// The accessors drop every handler, so no change is ever announced.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }

        public Task RefreshAsync(CancellationToken ct = default)
        {
            Current = fetched;
            return Task.CompletedTask;
        }
    }

    private sealed class RecordingInstaller(List<string> log) : IUpdateInstaller
    {
        public Task DownloadAndLaunchAsync(ReleaseInfo release, CancellationToken ct = default)
        {
            log.Add($"install {release.Version} from {release.DownloadUrl}");
            return Task.CompletedTask;
        }
    }

    /// <summary>Accepts every offered update.</summary>
    private sealed class RecordingDialogs(List<string> log) : IUpdateDialogs
    {
        public Task<bool> ConfirmUpdateAsync(Version version)
        {
            log.Add($"confirm {version}");
            // Always answering yes lets the install line follow the confirm line.
            return Task.FromResult(true);
        }

        public void ShowUpToDate() => log.Add("up to date");

        public void ShowCheckFailed() => log.Add("check failed");

        public void ShowDownloadFailed() => log.Add("download failed");
    }
}
