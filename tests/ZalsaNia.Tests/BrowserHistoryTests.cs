/*
 * Checks the browser history job end to end on real files in a temp folder. HistoryScanner walks
 * Chromium user-data roots and Firefox profile roots and reports each artifact with its size.
 * HistoryCleaner then moves every found item into a folder-based recycle bin and totals the count
 * and bytes.
 */
using ZalsaNia.Core.BrowserExtensions;
using ZalsaNia.Core.History;
using ZalsaNia.Platform.Windows;
using Xunit;

namespace ZalsaNia.Tests;

/// <summary>The Privacy › Browser history job: HistoryScanner finds each profile's history, cookies and caches, HistoryCleaner recycles them.</summary>
public sealed class BrowserHistoryTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("zalsania-history-").FullName;

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public async Task Scan_FindsTheArtifactsOfEveryProfile_AndCleanRecyclesThem()
    {
        var chrome = Path.Combine(_temp, "Chrome", "User Data");
        var profile = Path.Combine(chrome, "Default");
        var history = Write(10, profile, "History");
        var cookies = Write(20, profile, "Network", "Cookies");
        // The older spot for cookies is passed over while Network holds them.
        Write(1, profile, "Cookies");
        Write(30, profile, "Cache", "Cache_Data", "f_000001");
        // Not a profile folder, so never scanned.
        Write(7, chrome, "Crashpad", "History");
        // Firefox keeps cookies in the roaming profile and its cache in the local one.
        var roaming = Path.Combine(_temp, "Roaming", "Profiles");
        var local = Path.Combine(_temp, "Local", "Profiles");
        // Both Firefox roots carry the one name "Firefox", and the results show the same profile
        // name from each root.
        var firefoxCookies = Write(40, roaming, "abc.default-release", "cookies.sqlite");
        Write(50, local, "abc.default-release", "cache2", "entries", "E1");
        // The Edge root is never created, so a missing root must yield nothing rather than make
        // Scan throw.
        var options = new HistoryScanOptions(
            [new("Chrome", chrome), new("Edge", Path.Combine(_temp, "Edge", "User Data"))],
            [new FirefoxProfileRoot("Firefox", roaming), new FirefoxProfileRoot("Firefox", local)]);

        var found = new HistoryScanner(new WindowsFileSystemReader(), options).Scan();
        var result = await new HistoryCleaner(new FolderRecycleBin(Path.Combine(_temp, "bin"))).CleanAsync(found);

        // The cache is reported as its folder, flagged true, with the size of the files inside it
        // (30 bytes). Each file item carries its own size.
        Assert.Equal(
            [
                new HistoryItem("Chrome", "Default", "History", history, false, 10),
                new HistoryItem("Chrome", "Default", "Cookies", cookies, false, 20),
                new HistoryItem("Chrome", "Default", "Cache", Path.Combine(profile, "Cache"), true, 30),
                new HistoryItem("Firefox", "abc.default-release", "Cookies", firefoxCookies, false, 40),
                new HistoryItem("Firefox", "abc.default-release", "Cache", Path.Combine(local, "abc.default-release", "cache2"), true, 50),
            ],
            found);
        // 5 items and 10 + 20 + 30 + 40 + 50 = 150 bytes. The 1-byte root Cookies file and the
        // 7-byte Crashpad History file are not counted.
        Assert.Equal(new HistoryCleanResult(5, 150), result);
        // After cleaning, no reported path is left on disk.
        Assert.All(found, i => Assert.False(Path.Exists(i.Path), i.Path));
    }

    /// <summary>
    /// Creates the parent folders, writes a zero-filled file of the given length and returns its
    /// full path.
    /// </summary>
    private static string Write(int bytes, params string[] parts)
    {
        var path = Path.Combine(parts);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }
}
