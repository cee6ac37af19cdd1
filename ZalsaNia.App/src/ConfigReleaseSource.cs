using ZalsaNia.App.Config;
using ZalsaNia.Core.Updates;

namespace ZalsaNia.App;

/// <summary>
/// The update manifest is the signed config's Update section, so the latest release is whatever
/// the current config names; a refresh of the config is what brings news of a release.
/// </summary>
public sealed class ConfigReleaseSource : IReleaseSource
{
    private readonly IConfigService _config;

    public ConfigReleaseSource(IConfigService config) => _config = config;

    /// <summary>Null when the config names no parseable version or no download address.</summary>
    public async Task<ReleaseInfo?> GetLatestAsync(CancellationToken ct = default)
    {
        // Refreshed first: a program that lives in the tray for days would otherwise answer from
        // the config it fetched at logon.
        await _config.RefreshAsync(ct).ConfigureAwait(false);
        var update = _config.Current.Update;
        return Version.TryParse(update.LatestVersion, out var version) && !string.IsNullOrWhiteSpace(update.DownloadUrl)
            ? new ReleaseInfo(version, update.DownloadUrl)
            : null;
    }
}
