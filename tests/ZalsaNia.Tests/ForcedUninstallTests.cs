using Xunit;
using ZalsaNia.Core;
using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Removal;
using ZalsaNia.Platform.Windows;

namespace ZalsaNia.Tests;

/// <summary>
/// Forced uninstall: the plan offers the program's Uninstall key and its install folder once each,
/// so ticking every row (as PreSelectLow does) removes the program instead of rolling back.
/// </summary>
public sealed class ForcedUninstallTests : IDisposable
{
    private const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Foo Editor";
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-forced-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task ForcedPlan_OffersTheUninstallKeyAndTheInstallFolderOnce()
    {
        var programs = Directory.CreateDirectory(Path.Combine(_dir, "Programs")).FullName;
        var installDir = Directory.CreateDirectory(Path.Combine(programs, "Foo Editor")).FullName;
        // The key is named after the display name, and the install folder is written with a
        // trailing separator, as Inno Setup does.
        var registry = new MemoryRegistry()
            .Set(RegistryHive.LocalMachine, Key, "DisplayName", "Foo Editor")
            .Set(RegistryHive.LocalMachine, Key, "InstallLocation", installDir + Path.DirectorySeparatorChar);
        var quarantine = new MemoryQuarantineStore();
        var forced = new ForcedUninstaller(registry,
            new LeftoverScanner(new WindowsFileSystemReader(), registry, new LeftoverScanOptions([programs])),
            new SharedComponentGuard([new SharedDllsSource(registry), new MsiComponentSource(registry)]),
            new OwnedServiceScanner(registry));

        var plan = forced.BuildPlan(Assert.Single(new ApplicationInventory(registry).Enumerate()));
        var report = await new UninstallOrchestrator(quarantine, new FixedClock()).ExecuteApprovedAsync(plan);

        Assert.Equal(3, plan.Actions.Length);
        Assert.All(plan.Actions, a => Assert.Equal(Confidence.High, a.Confidence));
        Assert.True(report.Succeeded);
        Assert.Equal(plan.Actions, quarantine.Quarantined);
    }
}
