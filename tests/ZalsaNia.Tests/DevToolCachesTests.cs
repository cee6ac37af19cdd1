/*
 * Builds a small npm cache in a temp folder and scans it together with a NuGet folder that does
 * not exist. It then passes the found caches to the cleaner, which moves them into a folder-backed
 * bin. The test checks that only the existing cache is reported, its size, the cleaner's count and
 * bytes, and that the npm folder is gone afterwards.
 */
using ZalsaNia.Core.DevTools;
using ZalsaNia.Platform.Windows;
using Xunit;

namespace ZalsaNia.Tests;

/// <summary>The Cleanup › Developer caches job: DevToolCacheScanner sizes each cache there, DevToolCacheCleaner recycles it.</summary>
public sealed class DevToolCachesTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, which also holds the bin folder. Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("zalsania-devtools-").FullName;

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public async Task Scan_SizesEachExistingCacheByAllItsFiles_AndCleanRecyclesIt()
    {
        var npm = Path.Combine(_temp, "npm-cache");
        Directory.CreateDirectory(Path.Combine(npm, "_cacache", "content"));
        // The two files hold 100 + 5 bytes, one nested and one at the top level. The expected size
        // of 105 holds only if files in subfolders are summed too.
        File.WriteAllBytes(Path.Combine(npm, "_cacache", "content", "left-pad.tgz"), new byte[100]);
        File.WriteAllBytes(Path.Combine(npm, "_cacache", "index"), new byte[5]);
        // Laid out as WindowsLocations.DevTools; no NuGet packages folder exists.
        var options = new DevToolScanOptions(
        [
            new("JavaScript", "npm", "Downloaded npm packages", npm),
            new(".NET", "NuGet", "Restored NuGet packages", Path.Combine(_temp, ".nuget", "packages")),
        ]);

        var found = new DevToolCacheScanner(new WindowsFileSystemReader(), options).Scan();
        var result = await new DevToolCacheCleaner(new FolderRecycleBin(Path.Combine(_temp, "bin"))).CleanAsync(found);

        Assert.Equal([new DevToolCache("JavaScript", "npm", "Downloaded npm packages", npm, 105)], found);
        Assert.Equal(new DevToolCleanResult(1, 105), result);
        Assert.False(Directory.Exists(npm));
    }
}
