/*
 * Runs one xUnit test of WindowsQuarantineStore inside a fresh temp directory: two files are
 * quarantined and listed newest first, then one is restored and the other deleted, and both the
 * listing and the vault folder are checked again.
 */
using Xunit;
using ZalsaNia.Core;
using ZalsaNia.Platform.Windows;

namespace ZalsaNia.Tests;

/// <summary>
/// Quarantine, the file half of the vault: files moved in are listed, one is put back where it was,
/// another is deleted for good.
/// </summary>
public sealed class WindowsQuarantineStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-quarantine-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task QuarantinedFiles_AreListedThenOneRestoredAndTheOtherDeletedForGood()
    {
        var kept = Path.Combine(_dir, "app", "kept.ini");
        var dropped = Path.Combine(_dir, "app", "dropped.log");
        Directory.CreateDirectory(Path.Combine(_dir, "app"));
        File.WriteAllText(kept, "settings");
        File.WriteAllText(dropped, "log");
        // The vault sits under _dir, so Dispose removes it as well.
        var vault = Path.Combine(_dir, "vault");
        var store = new WindowsQuarantineStore(vault);

        var keptToken = await store.QuarantineAsync(Removal(kept));
        var droppedToken = await store.QuarantineAsync(Removal(dropped));

        Assert.False(File.Exists(kept) || File.Exists(dropped));
        // Newest first.
        Assert.Equal(
            [(droppedToken, dropped, false), (keptToken, kept, false)],
            (await store.ListAsync()).Select(e => (e.Token, e.Description, e.Restored)));

        await store.RestoreAsync(keptToken);
        await store.DeleteAsync(droppedToken);

        Assert.Equal("settings", File.ReadAllText(kept));
        Assert.False(File.Exists(dropped));
        // The deleted entry leaves the listing, while the restored one stays with Restored set.
        var left = Assert.Single(await store.ListAsync());
        Assert.Equal((keptToken, true), (left.Token, left.Restored));
        // Only the kept token's Id folder remains in the vault.
        Assert.Equal([keptToken.Id], Directory.EnumerateDirectories(vault).Select(Path.GetFileName));
    }

    /// <summary>
    /// The listing check compares Description with this path.
    /// </summary>
    private static FileRemoval Removal(string path) => new(new FileSystemEntry(path, false, 0), Confidence.Exact, "leftover");
}
