/*
 * Fills a temp folder with a loose file and a nested folder, then scans it together with a
 * browser-cache path that does not exist. The single resulting item is cleaned through a
 * folder-backed bin. Each child is sized by every file beneath it and the item by its children.
 * Cleaning moves the children rather than the location, so the folder remains but is empty.
 */
using ZalsaNia.Core.Junk;
using ZalsaNia.Platform.Windows;
using Xunit;

namespace ZalsaNia.Tests;

/// <summary>The Cleanup › Junk job: JunkScanner lists each temporary location's contents, JunkCleaner recycles them.</summary>
public sealed class JunkTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("zalsania-junk-").FullName;

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public async Task Scan_ListsEachChildOfAnExistingLocation_AndCleanRecyclesThemAll()
    {
        var userTemp = Directory.CreateDirectory(Path.Combine(_temp, "Temp")).FullName;
        var file = Path.Combine(userTemp, "setup.tmp");
        File.WriteAllBytes(file, new byte[10]);
        var folder = Path.Combine(userTemp, "unpacked");
        Directory.CreateDirectory(Path.Combine(folder, "inner"));
        File.WriteAllBytes(Path.Combine(folder, "a.dat"), new byte[20]);
        // Sizes traced: unpacked holds 20 + 10 = 30 bytes across its two levels. Adding
        // setup.tmp's 10 bytes gives the item total of 40.
        File.WriteAllBytes(Path.Combine(folder, "inner", "b.dat"), new byte[10]);
        // Laid out as WindowsLocations.Junk; the Chrome cache is not there, so it yields no item.
        var options = new JunkScanOptions(
        [
            new("Temp", "Your temporary files", userTemp),
            new("Browser Cache", "Google Chrome", Path.Combine(_temp, "Chrome", "Default", "Cache")),
        ]);

        var item = Assert.Single(new JunkScanner(new WindowsFileSystemReader(), options).Scan());
        var result = await new JunkCleaner(new FolderRecycleBin(Path.Combine(_temp, "bin"))).CleanAsync([item]);

        Assert.Equal(("Temp", "Your temporary files", userTemp, 40L), (item.Category, item.Name, item.Path, item.SizeBytes));
        Assert.Equal(
            [new JunkChild("setup.tmp", file, false, 10), new JunkChild("unpacked", folder, true, 30)],
            item.Children.OrderBy(c => c.Name, StringComparer.Ordinal));
        // The count is 2 because each child is recycled separately, not 1 for the item.
        Assert.Equal((2, 40L), (result.Count, result.ReclaimedBytes));
        Assert.Empty(result.Skipped);
        Assert.Empty(Directory.EnumerateFileSystemEntries(userTemp));
    }
}
