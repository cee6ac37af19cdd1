/*
 * Runs the batch coordinators against a MemoryRegistry and real folders in a temp directory.
 * Install writes each program's Uninstall key and creates its install and AppData folders. The
 * coordinators then remove the programs one after another, while MemoryQuarantineStore records
 * what was moved, in order. DeniedRegistry makes reads for one program throw, so the failure paths
 * can be checked.
 */
using Xunit;
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Removal;
using ZalsaNia.Platform.Windows;

namespace ZalsaNia.Tests;

/// <summary>
/// Batch uninstall and batch forced uninstall of two programs, one after the other: what surely belongs
/// to each is quarantined, while the name-only guesses (their same-named AppData folders) wait for review.
/// </summary>
public sealed class BatchUninstallTests : IDisposable
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Every test's folders live here, and Dispose deletes the whole tree.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-batch-").FullName;
    private readonly MemoryRegistry _registry = new();
    private readonly MemoryQuarantineStore _quarantine = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Both_programs_are_removed_and_their_left_install_folders_quarantined()
    {
        // Install returns each program's install folder path, which the quarantine assertions
        // compare against.
        string foo = Install("FooEditor", "Foo Editor"), bar = Install("BarViewer", "Bar Viewer");
        var inventory = new ApplicationInventory(_registry);
        // Both uninstallers leave their install folder behind, as many do.
        var coordinator = new UninstallCoordinator(new WindowsRestorePointService(() => false),
            new FakeNativeUninstaller(_registry) { LeavesFolder = true }, inventory, Scanner(), Guard(), new FixedClock(), new InstantDelay());
        var batch = new BatchUninstallCoordinator(coordinator, new UninstallOrchestrator(_quarantine, new FixedClock()),
            new PlanLockReleaser(new WindowsLockReleaser(() => false)));

        var result = await batch.RunAsync(inventory.Enumerate());

        // Each program has exactly one quarantined item, its install folder; the same-named
        // AppData folders are not moved.
        Assert.Equal(2, result.RemovedCount);
        Assert.All(result.Items, i => Assert.Equal(1, i.QuarantinedCount));
        Assert.Empty(inventory.Enumerate());
        // Foo's folder comes first, matching the order in which Install registered the programs.
        Assert.Equal([foo, bar], _quarantine.Quarantined.Select(a => Assert.IsType<FileRemoval>(a).Target.FullPath));
    }

    [Fact]
    public async Task Forced_both_programs_lose_their_Uninstall_entry_and_install_folder()
    {
        string foo = Install("FooEditor", "Foo Editor"), bar = Install("BarViewer", "Bar Viewer");
        var forced = new ForcedUninstaller(_registry, Scanner(), Guard(), new OwnedServiceScanner(_registry, []));
        var batch = new BatchForcedUninstallCoordinator(forced, new UninstallOrchestrator(_quarantine, new FixedClock()),
            new PlanLockReleaser(new WindowsLockReleaser(() => false)));

        var result = await batch.RunAsync(new ApplicationInventory(_registry).Enumerate());

        Assert.Equal(2, result.AppCount);
        Assert.All(result.Items, i => Assert.True(i.Succeeded));
        // Per program: the two values of its Uninstall key and its install folder.
        Assert.Equal(6, result.TotalQuarantined);
        // Each program's two registry removals come before its folder, and Foo's entries come
        // before Bar's. Registry actions are shown by key path, so both values of one key show the
        // same path.
        Assert.Equal(
            [$@"{UninstallKey}\FooEditor", $@"{UninstallKey}\FooEditor", foo, $@"{UninstallKey}\BarViewer", $@"{UninstallKey}\BarViewer", bar],
            _quarantine.Quarantined.Select(a => a is FileRemoval f ? f.Target.FullPath : ((RegistryRemoval)a).Target.KeyPath));
    }

    [Fact]
    public async Task A_program_that_fails_is_recorded_as_failed_and_the_batch_goes_on()
    {
        Install("FooEditor", "Foo Editor");
        string bar = Install("BarViewer", "Bar Viewer");
        var inventory = new ApplicationInventory(_registry);
        // Only the leftover scanner reads through DeniedRegistry. The inventory and the fake
        // uninstaller use the plain registry, so both programs are still enumerated.
        var coordinator = new UninstallCoordinator(new WindowsRestorePointService(() => false),
            new FakeNativeUninstaller(_registry) { LeavesFolder = true }, inventory, Scanner(new DeniedRegistry(_registry, "Foo")),
            Guard(), new FixedClock(), new InstantDelay());
        // No lock releaser is passed here, unlike in the first two tests.
        var batch = new BatchUninstallCoordinator(coordinator, new UninstallOrchestrator(_quarantine, new FixedClock()));

        var result = await batch.RunAsync(inventory.Enumerate());

        // The throw during Foo's run is reported as UninstallerFailed, and Bar still runs through
        // to Removed.
        Assert.Equal([UninstallFlowStatus.UninstallerFailed, UninstallFlowStatus.Removed], result.Items.Select(i => i.Status));
        // Nothing of Foo reaches quarantine; Bar's install folder is the only entry.
        Assert.Equal(bar, Assert.IsType<FileRemoval>(Assert.Single(_quarantine.Quarantined)).Target.FullPath);
    }

    [Fact]
    public async Task Forced_a_program_that_fails_is_recorded_as_failed_and_the_batch_goes_on()
    {
        Install("FooEditor", "Foo Editor");
        Install("BarViewer", "Bar Viewer");
        // Here the forced uninstaller itself reads through DeniedRegistry, while the inventory
        // below reads the plain registry, so Foo is still enumerated.
        var forced = new ForcedUninstaller(new DeniedRegistry(_registry, "Foo"), Scanner(), Guard(), new OwnedServiceScanner(_registry, []));
        var batch = new BatchForcedUninstallCoordinator(forced, new UninstallOrchestrator(_quarantine, new FixedClock()));

        var result = await batch.RunAsync(new ApplicationInventory(_registry).Enumerate());

        Assert.Equal([false, true], result.Items.Select(i => i.Succeeded));
        // 3 is Bar's two Uninstall values plus its install folder; Foo adds nothing.
        Assert.Equal(3, result.TotalQuarantined);
    }

    /// <summary>Refuses to read any key whose path names <paramref name="denied"/>, as a key closed to the user does.</summary>
    private sealed class DeniedRegistry(MemoryRegistry inner, string denied) : IRegistryReader
    {
        /// <summary>
        /// string.Contains is ordinal and case-sensitive, so "Foo" matches the FooEditor key path
        /// but would not match a lower-case "foo".
        /// </summary>
        public IEnumerable<RegistryEntry> Enumerate(RegistryHive hive, string keyPath) =>
            keyPath.Contains(denied) ? throw new UnauthorizedAccessException(keyPath) : inner.Enumerate(hive, keyPath);
    }

    /// <summary>
    /// The AppData folder in the temp directory is the one leftover root, and that is where
    /// Install's same-named folders sit.
    /// </summary>
    private LeftoverScanner Scanner(IRegistryReader? registry = null) =>
        new(new WindowsFileSystemReader(), registry ?? _registry, new LeftoverScanOptions([Path.Combine(_dir, "AppData")]));

    /// <summary>
    /// Both shared-component sources read the test's registry, which holds only the Uninstall keys
    /// written by Install.
    /// </summary>
    private SharedComponentGuard Guard() => new([new SharedDllsSource(_registry), new MsiComponentSource(_registry)]);

    // No UninstallString: a forced uninstall needs none.
    private string Install(string id, string name)
    {
        // The install folder goes under Programs with the display name as its folder name.
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "Programs", name)).FullName;
        Directory.CreateDirectory(Path.Combine(_dir, "AppData", name));
        _registry.Set(RegistryHive.LocalMachine, $@"{UninstallKey}\{id}", "DisplayName", name)
            .Set(RegistryHive.LocalMachine, $@"{UninstallKey}\{id}", "InstallLocation", folder);
        return folder;
    }
}
