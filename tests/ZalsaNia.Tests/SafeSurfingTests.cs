using ZalsaNia.Core.BrowserExtensions;
using ZalsaNia.Platform.Windows;
using Xunit;

namespace ZalsaNia.Tests;

/// <summary>
/// Safe Surfing: the extensions in a Chrome profile on disk are ranked with the program's bundled
/// blocklist; one that reads all sites is flagged unless its id is on the recognised list.
/// </summary>
public sealed class SafeSurfingTests : IDisposable
{
    private const string Unknown = "abcdefghijklmnopabcdefghijklmnop";
    private const string UBlockOrigin = "cjpalhdlnbpafiamejdnhcphjbkeiagm";
    private readonly string _userData = Directory.CreateTempSubdirectory("zalsania-surfing-").FullName;

    public void Dispose() => Directory.Delete(_userData, recursive: true);

    [Fact]
    public void Scan_FlagsAnUnrecognisedAllSitesExtension_AndNotARecognisedOne()
    {
        Install(Unknown, "Coupon Helper");
        Install(UBlockOrigin, "uBlock Origin");
        var browsers = new BrowserExtensionScanner(new WindowsFileSystemReader(),
            new BrowserExtensionScanOptions([new ChromiumProfileRoot("Chrome", _userData)], []));
        // The recognised ids come from the program's options (WindowsLocations.ExtensionRisk), uBlock Origin among them.
        var scanner = new ExtensionRiskScanner(browsers, new BundledExtensionRiskSource(), new ExtensionRiskOptions([UBlockOrigin]));

        var flagged = Assert.Single(scanner.Scan());

        Assert.Equal((Unknown, "Coupon Helper", ExtensionRiskLevel.Suspicious),
            (flagged.Extension.Id, flagged.Extension.Name, flagged.Level));
    }

    private void Install(string id, string name)
    {
        var version = Path.Combine(_userData, "Default", "Extensions", id, "1.0_0");
        Directory.CreateDirectory(version);
        File.WriteAllText(Path.Combine(version, "manifest.json"),
            $$"""{"name":"{{name}}","version":"1.0","host_permissions":["<all_urls>"]}""");
    }
}
