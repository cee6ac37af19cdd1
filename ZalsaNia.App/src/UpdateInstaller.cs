using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using ZalsaNia.App.Config;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core.Updates;

namespace ZalsaNia.App;

/// <summary>
/// Fetches the release's installer into the temp folder, refuses it when it does not match the
/// config's <c>Update.InstallerSha256</c> (when the config gives one), and starts it. Every
/// failure throws, which the update service reports as a failed download; once it is started the
/// program exits, as the interface expects.
/// </summary>
public sealed class UpdateInstaller : IUpdateInstaller
{
    private readonly HttpClient _http;
    private readonly IConfigService _config;

    public UpdateInstaller(HttpClient http, IConfigService config)
    {
        _http = http;
        _config = config;
    }

    public async Task DownloadAndLaunchAsync(ReleaseInfo release, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        var uri = new Uri(release.DownloadUrl, UriKind.Absolute);
        // The installer keeps its published name, so the extension (.exe or .msi) tells the shell
        // how to run it.
        var name = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = $"ZalsaNia-{release.Version}-setup.exe";
        }

        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ZalsaNia-update"));
        var path = Path.Combine(directory.FullName, name);

        using (var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(path);
            await response.Content.CopyToAsync(file, ct).ConfigureAwait(false);
        }

        var expected = _config.Current.Update.InstallerSha256;
        if (!string.IsNullOrWhiteSpace(expected))
        {
            string actual;
            await using (var file = File.OpenRead(path))
            {
                actual = Convert.ToHexString(await SHA256.HashDataAsync(file, ct).ConfigureAwait(false));
            }

            if (!actual.Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new InvalidDataException($"The downloaded installer's SHA-256 {actual} does not match the published {expected}.");
            }
        }

        // The shell starts it, so an installer that needs administrator rights gets its UAC prompt. The
        // program then exits, so the installer can replace its files.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
    }
}
