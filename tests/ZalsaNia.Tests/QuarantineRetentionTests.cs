using Xunit;
using ZalsaNia.Core;
using ZalsaNia.Core.Quarantine;
using ZalsaNia.Platform.Windows;

namespace ZalsaNia.Tests;

/// <summary>
/// The retention purge run at every start: vault entries older than the window are deleted for
/// good, younger ones stay.
/// </summary>
public sealed class QuarantineRetentionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-retention-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Purge_DeletesOnlyTheEntriesOlderThanTheWindow()
    {
        var old = Path.Combine(_dir, "old.log");
        var recent = Path.Combine(_dir, "recent.log");
        File.WriteAllText(old, "old");
        File.WriteAllText(recent, "recent");
        var store = new WindowsQuarantineStore(Path.Combine(_dir, "vault"));

        // The vault stamps each item with the real time, so the window's edge is put between the two moves.
        await store.QuarantineAsync(new FileRemoval(new FileSystemEntry(old, false, 3), Confidence.Exact, "old"));
        var edge = DateTimeOffset.UtcNow;
        await store.QuarantineAsync(new FileRemoval(new FileSystemEntry(recent, false, 6), Confidence.Exact, "recent"));
        var retention = new QuarantineRetentionService(store, new FixedClock { UtcNow = edge + TimeSpan.FromDays(30) });

        var purged = await retention.PurgeExpiredAsync(TimeSpan.FromDays(30));

        Assert.Equal(1, purged);
        Assert.Equal([recent], (await store.ListAsync()).Select(e => e.Description));
    }
}
