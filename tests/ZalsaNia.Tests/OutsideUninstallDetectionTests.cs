using Xunit;
using ZalsaNia.App;
using ZalsaNia.Core;
using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Detection;
using ZalsaNia.Core.Removal;

namespace ZalsaNia.Tests;

/// <summary>
/// Outside-uninstall detection with the flyout's "Always ignore" kept in the JSON ignored-app
/// store and read back by a new store, as the next start of the program does.
/// </summary>
public sealed class OutsideUninstallDetectionTests : IDisposable
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-ignored-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task An_app_always_ignored_before_a_reload_is_not_reported_when_it_disappears()
    {
        var file = Path.Combine(_dir, "ignored-apps.json");
        // "Always ignore" twice, in another casing than the registry's key name.
        await new JsonIgnoredAppStore(file).IgnoreAsync("alphatool");
        await new JsonIgnoredAppStore(file).IgnoreAsync("ALPHATOOL");

        var registry = new MemoryRegistry(
            new RegistryEntry(RegistryHive.LocalMachine, $@"{UninstallKey}\AlphaTool", "DisplayName", "Alpha Tool"),
            new RegistryEntry(RegistryHive.LocalMachine, $@"{UninstallKey}\BetaTool", "DisplayName", "Beta Tool"));
        var reloaded = new JsonIgnoredAppStore(file);
        var detector = new OutsideUninstallDetector(
            new ApplicationInventory(registry),
            new LeftoverScanner(new MemoryFileSystem(), registry, new LeftoverScanOptions([])),
            new SharedComponentGuard([]),
            reloaded);
        detector.Prime();

        registry.Remove(RegistryHive.LocalMachine, $@"{UninstallKey}\AlphaTool");
        registry.Remove(RegistryHive.LocalMachine, $@"{UninstallKey}\BetaTool");
        var found = await detector.ReconcileAsync();

        Assert.Equal("BetaTool", Assert.Single(found).RemovedApp.Id);
        Assert.Single(await reloaded.GetIgnoredIdsAsync());
    }
}
