using Xunit;
using ZalsaNia.Core;
using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Removal;
using ZalsaNia.Platform.Windows;

namespace ZalsaNia.Tests;

/// <summary>
/// Batch uninstall: each program's own uninstaller runs in turn, and what it left that surely belongs to
/// the program is quarantined while the name-only guesses wait for review.
/// </summary>
public sealed class BatchUninstallCoordinatorTests : IDisposable
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-batch-").FullName;
    private readonly MemoryRegistry _registry = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Both_programs_are_removed_and_their_left_install_folders_quarantined()
    {
        string foo = Install("FooEditor", "Foo Editor"), bar = Install("BarViewer", "Bar Viewer");
        var inventory = new ApplicationInventory(_registry);
        var scanner = new LeftoverScanner(new WindowsFileSystemReader(), _registry, new LeftoverScanOptions([Path.Combine(_dir, "AppData")]));
        var guard = new SharedComponentGuard([new SharedDllsSource(_registry), new MsiComponentSource(_registry)]);
        var quarantine = new MemoryQuarantineStore();
        // Both uninstallers leave their install folder behind, as many do.
        var coordinator = new UninstallCoordinator(new WindowsRestorePointService(() => false),
            new FakeNativeUninstaller(_registry) { LeavesFolder = true }, inventory, scanner, guard, new FixedClock(), new InstantDelay());
        var batch = new BatchUninstallCoordinator(coordinator, new UninstallOrchestrator(quarantine, new FixedClock()),
            new PlanLockReleaser(new WindowsLockReleaser(() => false)));

        var result = await batch.RunAsync(inventory.Enumerate());

        Assert.Equal(2, result.RemovedCount);
        Assert.All(result.Items, i => Assert.Equal(1, i.QuarantinedCount));
        Assert.Empty(inventory.Enumerate());
        // The same-named AppData folders are only Low and stay for review.
        Assert.Equal([foo, bar], quarantine.Quarantined.Select(a => Assert.IsType<FileRemoval>(a).Target.FullPath));
    }

    private string Install(string id, string name)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "Programs", name)).FullName;
        Directory.CreateDirectory(Path.Combine(_dir, "AppData", name));
        _registry.Set(RegistryHive.LocalMachine, $@"{UninstallKey}\{id}", "DisplayName", name)
            .Set(RegistryHive.LocalMachine, $@"{UninstallKey}\{id}", "InstallLocation", folder);
        return folder;
    }
}
