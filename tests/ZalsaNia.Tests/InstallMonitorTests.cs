/*
 * Runs the install monitor end to end against an in-memory registry, real temp folders and a
 * SQLite snapshot file. A baseline is captured, then the installer's writes are simulated, then
 * CompleteAsync diffs against the baseline and stores the trace. The Old Tool folder and registry
 * values exist before the baseline and must not appear in the trace. The test checks the label,
 * both change counts, the listed snapshot and the exact stored entries.
 */
using Xunit;
using ZalsaNia.Core;
using ZalsaNia.Core.Snapshots;
using ZalsaNia.Data;
using ZalsaNia.Platform.Windows;

namespace ZalsaNia.Tests;

/// <summary>
/// Monitor an install: between the baseline and the second capture an installer writes files and
/// registry values; the saved trace holds only those, under the name the installer registered.
/// </summary>
public sealed class InstallMonitorTests : IDisposable
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-monitor-").FullName;

    public void Dispose()
    {
        // Pooled Sqlite connections can keep the database file open. Clearing the pools before the
        // recursive delete lets the temp folder be removed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Complete_SavesOnlyWhatTheInstallAddedUnderItsDisplayName()
    {
        var programFiles = Path.Combine(_dir, "Program Files");
        var appData = Path.Combine(_dir, "AppData");
        Directory.CreateDirectory(Path.Combine(programFiles, "Old Tool"));
        File.WriteAllText(Path.Combine(programFiles, "Old Tool", "old.exe"), "old");
        var registry = new MemoryRegistry()
            .Set(RegistryHive.LocalMachine, $@"{Uninstall}\OldTool", "DisplayName", "Old Tool")
            .Set(RegistryHive.CurrentUser, @"SOFTWARE\Old Tool", "Path", "x");
        // The scope covers only the HKLM Uninstall root, all of HKCU SOFTWARE and the two folders.
        // Both the installer's writes and the pre-existing items therefore fall inside it.
        var scope = new MonitorScope(
            [new(RegistryHive.LocalMachine, Uninstall), new(RegistryHive.CurrentUser, "SOFTWARE")],
            [programFiles, appData]);
        var snapshots = new SqliteSnapshotStore($"Data Source={Path.Combine(_dir, "snapshots.db")}");
        var monitor = new InstallMonitor(
            new SystemSnapshotCapture(registry, new WindowsFileSystemReader(), scope, new FixedClock()), snapshots);

        var baseline = await monitor.CaptureBaselineAsync();
        // The install.
        var installed = Path.Combine(programFiles, "Foo Editor");
        Directory.CreateDirectory(installed);
        File.WriteAllText(Path.Combine(installed, "foo.exe"), "exe!");
        Directory.CreateDirectory(Path.Combine(appData, "Foo"));
        File.WriteAllText(Path.Combine(appData, "Foo", "foo.ini"), "ini");
        // The display name has spaces at both ends. The expected label is trimmed, while the
        // stored registry value keeps the spaces.
        registry.Set(RegistryHive.LocalMachine, $@"{Uninstall}\FooEditor", "DisplayName", " Foo Editor ")
            .Set(RegistryHive.CurrentUser, @"SOFTWARE\Foo", "Theme", "dark");
        var result = await monitor.CompleteAsync(baseline, "Setup.exe");

        // Counts traced: 2 new registry values and 4 new file-system entries, namely one folder
        // and one file under each of the two roots.
        Assert.Equal(("Foo Editor", 2, 4), (result.Label, result.RegistryChangeCount, result.FileSystemChangeCount));
        Assert.Equal("Foo Editor", Assert.Single(await snapshots.ListAsync()).Label);
        var trace = await snapshots.GetAsync(result.TraceId);
        Assert.NotNull(trace);
        Assert.Equal<RegistryEntry>(
            [
                new(RegistryHive.LocalMachine, $@"{Uninstall}\FooEditor", "DisplayName", " Foo Editor "),
                new(RegistryHive.CurrentUser, @"SOFTWARE\Foo", "Theme", "dark"),
            ],
            trace.RegistryEntries);
        Assert.Equal<FileSystemEntry>(
            [
                new(Path.Combine(appData, "Foo"), true, 0),
                new(Path.Combine(appData, "Foo", "foo.ini"), false, 3),
                new(installed, true, 0),
                new(Path.Combine(installed, "foo.exe"), false, 4),
            ],
            trace.FileSystemEntries.OrderBy(e => e.FullPath, StringComparer.Ordinal));
    }
}
