using Xunit;
using ZalsaNia.App;
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Removal;

namespace ZalsaNia.Tests;

/// <summary>
/// Reboot resume across a restart: the record written before it is read back by a new store
/// over the same JSON file, as the resume launch does.
/// </summary>
public sealed class RebootResumeTests : IDisposable
{
    private const string InstallDir = @"C:\Program Files\Foo Editor";
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-resume-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Resume_after_restart_quarantines_the_leftovers_of_the_app_now_gone_and_empties_the_store()
    {
        var file = Path.Combine(_dir, "pending-uninstall.json");
        var clock = new FixedClock();
        var scheduler = new CountingScheduler();
        var app = new InstalledApplication("FooEditor", "Foo Editor", "Foo Corp", "3.1", InstallDir,
            $@"""{InstallDir}\uninstall.exe""", null, null, null);

        await new RebootResumeService(new JsonPendingUninstallStore(file), scheduler, clock).RecordAsync([app]);

        // After the restart the program is gone from the Uninstall keys, its folder is still there.
        var registry = new EmptyRegistry();
        var quarantine = new RecordingQuarantine();
        var store = new JsonPendingUninstallStore(file);
        var resume = new ResumeCoordinator(
            store,
            new ApplicationInventory(registry),
            new LeftoverScanner(new FolderOnlyFileSystem(InstallDir), registry, new LeftoverScanOptions([])),
            new SharedComponentGuard([]),
            new UninstallOrchestrator(quarantine, clock));

        var result = await resume.RunAsync();

        Assert.Equal(1, scheduler.Calls);
        var item = Assert.Single(result.Items);
        Assert.Equal("FooEditor", item.Application.Id);
        Assert.True(item.VerifiedRemoved);
        Assert.Equal(1, item.QuarantinedCount);
        Assert.Equal(InstallDir, Assert.IsType<FileRemoval>(Assert.Single(quarantine.Actions)).Target.FullPath);
        Assert.Empty(await store.ListAsync());
        Assert.Empty(await new JsonPendingUninstallStore(file).ListAsync());
    }

    private sealed class FixedClock : IClock
    {
        public DateTimeOffset UtcNow { get; } = new(2025, 3, 1, 9, 0, 0, TimeSpan.Zero);
    }

    private sealed class CountingScheduler : IResumeScheduler
    {
        public int Calls { get; private set; }

        public void ScheduleResumeOnNextLogon() => Calls++;
    }

    private sealed class EmptyRegistry : IRegistryReader
    {
        public IEnumerable<RegistryEntry> Enumerate(RegistryHive hive, string keyPath) => [];
    }

    /// <summary>A disk holding one folder, empty inside.</summary>
    private sealed class FolderOnlyFileSystem(string folder) : IFileSystemReader
    {
        public IEnumerable<FileSystemEntry> Enumerate(string rootPath) => [];

        public bool Exists(string path) => string.Equals(path.TrimEnd('\\'), folder, StringComparison.OrdinalIgnoreCase);

        public IEnumerable<FileSystemEntry> EnumerateChildren(string path) => [];

        public string? TryReadText(string path) => null;
    }

    private sealed class RecordingQuarantine : IQuarantineStore
    {
        public List<RemovalAction> Actions { get; } = [];

        public Task<QuarantineToken> QuarantineAsync(RemovalAction action, CancellationToken ct = default)
        {
            Actions.Add(action);
            return Task.FromResult(new QuarantineToken(Guid.NewGuid().ToString()));
        }

        public Task RestoreAsync(QuarantineToken token, CancellationToken ct = default) => Task.CompletedTask;

        public Task<IReadOnlyList<QuarantineEntry>> ListAsync(CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<QuarantineEntry>>([]);

        public Task DeleteAsync(QuarantineToken token, CancellationToken ct = default) => Task.CompletedTask;

        public Task<long> DeleteAllAsync(CancellationToken ct = default) => Task.FromResult(0L);
    }
}
