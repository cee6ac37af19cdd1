using Xunit;
using ZalsaNia.Core;
using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Removal;
using ZalsaNia.Platform.Windows;

namespace ZalsaNia.Tests;

/// <summary>
/// Batch forced uninstall: programs with no uninstaller of their own lose their Uninstall entry and
/// install folder to the quarantine, one after the other.
/// </summary>
public sealed class BatchForcedUninstallCoordinatorTests : IDisposable
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-forced-").FullName;
    private readonly MemoryRegistry _registry = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Both_programs_lose_their_Uninstall_entry_and_install_folder_to_the_quarantine()
    {
        string foo = Install("FooEditor", "Foo Editor"), bar = Install("BarViewer", "Bar Viewer");
        var scanner = new LeftoverScanner(new WindowsFileSystemReader(), _registry, new LeftoverScanOptions([Path.Combine(_dir, "AppData")]));
        var guard = new SharedComponentGuard([new SharedDllsSource(_registry), new MsiComponentSource(_registry)]);
        var forced = new ForcedUninstaller(_registry, scanner, guard, new OwnedServiceScanner(_registry, []));
        var quarantine = new MemoryQuarantineStore();
        var batch = new BatchForcedUninstallCoordinator(forced, new UninstallOrchestrator(quarantine, new FixedClock()),
            new PlanLockReleaser(new WindowsLockReleaser(() => false)));

        var result = await batch.RunAsync(new ApplicationInventory(_registry).Enumerate());

        Assert.Equal(2, result.AppCount);
        Assert.All(result.Items, i => Assert.True(i.Succeeded));
        // Per program: the two values of its Uninstall key and its install folder; the same-named
        // AppData folder is only Low and stays for review.
        Assert.Equal(6, result.TotalQuarantined);
        Assert.Equal(
            [$@"{UninstallKey}\FooEditor", $@"{UninstallKey}\FooEditor", foo, $@"{UninstallKey}\BarViewer", $@"{UninstallKey}\BarViewer", bar],
            quarantine.Quarantined.Select(a => a is FileRemoval f ? f.Target.FullPath : ((RegistryRemoval)a).Target.KeyPath));
    }

    // No UninstallString: the program has no uninstaller of its own.
    private string Install(string id, string name)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "Programs", name)).FullName;
        Directory.CreateDirectory(Path.Combine(_dir, "AppData", name));
        _registry.Set(RegistryHive.LocalMachine, $@"{UninstallKey}\{id}", "DisplayName", name)
            .Set(RegistryHive.LocalMachine, $@"{UninstallKey}\{id}", "InstallLocation", folder);
        return folder;
    }
}
