/*
 * Checks that the SQLite snapshot store saves labelled snapshots, lists them in save order with
 * their entry counts, reads one back with its offset intact, and deletes by id. The first test
 * runs against a temp database file and the second against an in-memory database.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;
using ZalsaNia.Core;
using ZalsaNia.Data;
using Xunit;

namespace ZalsaNia.Tests;

public sealed class SqliteSnapshotStoreTests : IDisposable
{
    /// <summary>
    /// A new file name per test instance keeps tests from sharing a database.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"zalsania-{Guid.NewGuid():N}.db");

    public void Dispose()
    {
        // Pooled connections can keep the database file open, so the pools are cleared before the
        // file is deleted.
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }

    [Fact]
    public async Task SavedSnapshot_IsListedReadBackAndDeleted()
    {
        var store = new SqliteSnapshotStore($"Data Source={_path}");
        // The +2 hour offset and the 123 milliseconds test that TakenAt round-trips exactly. The
        // second registry entry's null value name and null data test that nulls survive the store.
        var before = new SystemSnapshot(
            new DateTimeOffset(2025, 3, 1, 10, 30, 15, 123, TimeSpan.FromHours(2)),
            [
                new RegistryEntry(RegistryHive.LocalMachine, @"SOFTWARE\Foo", "InstallDir", @"C:\Foo"),
                new RegistryEntry(RegistryHive.CurrentUser, @"SOFTWARE\Foo\Empty", null, null),
            ],
            [new FileSystemEntry(@"C:\Foo", true, 0), new FileSystemEntry(@"C:\Foo\foo.exe", false, 4096)]);
        var after = before with { RegistryEntries = [], FileSystemEntries = [] };

        var beforeId = await store.SaveAsync(before, "before");
        var afterId = await store.SaveAsync(after, "after");

        // SnapshotInfo carries the registry and file counts, 2 and 2 for before and 0 and 0 for
        // after.
        Assert.Equal(
            [new SnapshotInfo(beforeId, "before", before.TakenAt, 2, 2), new SnapshotInfo(afterId, "after", after.TakenAt, 0, 0)],
            await store.ListAsync());
        var read = await store.GetAsync(beforeId);
        Assert.NotNull(read);
        Assert.Equal(before.TakenAt, read.TakenAt);
        Assert.Equal(before.TakenAt.Offset, read.TakenAt.Offset);
        Assert.Equal<RegistryEntry>(before.RegistryEntries, read.RegistryEntries);
        Assert.Equal<FileSystemEntry>(before.FileSystemEntries, read.FileSystemEntries);

        await store.DeleteAsync(beforeId);

        Assert.Null(await store.GetAsync(beforeId));
        Assert.Equal([afterId], (await store.ListAsync()).Select(s => s.Id));
        // A second store over the same file sees what the first left behind.
        Assert.Equal([afterId], (await new SqliteSnapshotStore($"Data Source={_path}").ListAsync()).Select(s => s.Id));
    }

    [Fact]
    public async Task InMemoryStore_KeepsWhatOneCallSavedForTheNext()
    {
        // With :memory: every SQLite connection gets its own empty database. A list that still
        // finds the saved id therefore shows the store keeps one database alive between calls.
        var store = new SqliteSnapshotStore("Data Source=:memory:");

        var id = await store.SaveAsync(new SystemSnapshot(DateTimeOffset.UnixEpoch, [], []), "only");

        Assert.Equal([id], (await store.ListAsync()).Select(s => s.Id));
    }
}
