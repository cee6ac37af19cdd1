/*
 * Covers reboot resume using two fresh JSON stores over one file, standing for the launches before
 * and after a restart. Recording schedules a resume and saves the program. The coordinator then
 * finds the program gone from an empty registry, quarantines its remaining install folder and
 * clears the record. A second test checks that a batch saves every program, in order.
 */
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
        var registry = new MemoryRegistry();
        var quarantine = new MemoryQuarantineStore();
        var store = new JsonPendingUninstallStore(file);
        // The registry is empty and only InstallDir exists on the in-memory disk. The app
        // therefore counts as removed, and its folder is the single leftover.
        var resume = new ResumeCoordinator(
            store,
            new ApplicationInventory(registry),
            new LeftoverScanner(new MemoryFileSystem(InstallDir), registry, new LeftoverScanOptions([])),
            new SharedComponentGuard([]),
            new UninstallOrchestrator(quarantine, clock));

        var result = await resume.RunAsync();

        // The one call came from RecordAsync; the coordinator is never given the scheduler.
        Assert.Equal(1, scheduler.Calls);
        var item = Assert.Single(result.Items);
        Assert.Equal("FooEditor", item.Application.Id);
        Assert.True(item.VerifiedRemoved);
        Assert.Equal(1, item.QuarantinedCount);
        Assert.Equal(InstallDir, Assert.IsType<FileRemoval>(Assert.Single(quarantine.Quarantined)).Target.FullPath);
        // Both the store used by the run and a fresh one over the same file come back empty, so
        // the clearing reached the file.
        Assert.Empty(await store.ListAsync());
        Assert.Empty(await new JsonPendingUninstallStore(file).ListAsync());
    }

    [Fact]
    public async Task A_batch_records_each_program_that_needs_a_restart()
    {
        var file = Path.Combine(_dir, "pending-uninstall.json");
        // Local helper that uses the id for the first two arguments and null for all the rest.
        InstalledApplication Program(string id) => new(id, id, null, null, null, null, null, null, null);

        await new RebootResumeService(new JsonPendingUninstallStore(file), new CountingScheduler(), new FixedClock())
            .RecordAsync([Program("Foo"), Program("Bar")]);

        Assert.Equal(["Foo", "Bar"], (await new JsonPendingUninstallStore(file).ListAsync()).Select(p => p.Application.Id));
    }

    private sealed class CountingScheduler : IResumeScheduler
    {
        public int Calls { get; private set; }

        public void ScheduleResumeOnNextLogon() => Calls++;
    }
}
