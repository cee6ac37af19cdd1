/*
 * Builds a real install on disk and records its footprint through the snapshot store. The trace
 * uninstaller then loads that trace by id and removes its entries through the orchestrator, whose
 * Windows quarantine store moves them into a vault inside the same temp folder. The
 * shared-component guard is given no sources, so nothing is held back as shared.
 */
using Xunit;
using ZalsaNia.Core;
using ZalsaNia.Core.Removal;
using ZalsaNia.Data;
using ZalsaNia.Platform.Windows;

namespace ZalsaNia.Tests;

/// <summary>
/// Uninstall by trace: a recorded install that created a folder (listed before the files in it) is
/// moved to the quarantine whole, through the program's own snapshot store and vault; a recorded file
/// already gone is skipped.
/// </summary>
public sealed class TraceUninstallerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-trace-").FullName;

    public void Dispose()
    {
        // Clearing the SQLite pools lets snapshots.db be deleted along with the rest of the temp
        // folder.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task RemoveByTrace_QuarantinesTheCreatedFolderWithTheFilesInIt_AndSkipsWhatIsGone()
    {
        var installed = Path.Combine(_dir, "Foo Editor");
        Directory.CreateDirectory(Path.Combine(installed, "bin"));
        File.WriteAllText(Path.Combine(installed, "bin", "foo.exe"), "exe");
        var loose = Path.Combine(_dir, "foo.ini");
        File.WriteAllText(loose, "ini");

        var snapshots = new SqliteSnapshotStore($"Data Source={Path.Combine(_dir, "snapshots.db")}");
        // The footprint lists the folder itself, then what Enumerate finds below it, then foo.ini
        // and foo.log. foo.log is never created, so it stands for a recorded file that is already
        // gone.
        var footprint = new WindowsFileSystemReader().Enumerate(installed)
            .Prepend(new FileSystemEntry(installed, true, 0))
            .Append(new FileSystemEntry(loose, false, 3))
            .Append(new FileSystemEntry(Path.Combine(_dir, "foo.log"), false, 3));
        var traceId = await snapshots.SaveAsync(new SystemSnapshot(DateTimeOffset.UnixEpoch, [], [.. footprint]), "Foo Editor");
        var uninstaller = new TraceUninstaller(snapshots,
            new UninstallOrchestrator(new WindowsQuarantineStore(Path.Combine(_dir, "vault")), new FixedClock()),
            new SharedComponentGuard([]));

        var report = await uninstaller.RemoveByTraceAsync(traceId, "Foo Editor");

        Assert.NotNull(report);
        Assert.True(report.Succeeded, report.FailureReason);
        // Four removals: the Foo Editor folder, bin, foo.exe and foo.ini, leaving foo.log as the
        // single skip.
        Assert.Equal(4, report.Removed.Length);
        Assert.Equal(Path.Combine(_dir, "foo.log"), Assert.IsType<FileRemoval>(Assert.Single(report.Skipped)).Target.FullPath);
        Assert.False(Directory.Exists(installed));
        Assert.False(File.Exists(loose));
    }
}
