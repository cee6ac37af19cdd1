/*
 * Each test registers a program in an in-memory registry, with its folders under a temp directory,
 * reads it back through the application inventory, and runs the coordinator with a fake native
 * uninstaller. Leftover scanning is limited to the temp AppData folder. The shared-component guard
 * reads SharedDLLs and MSI component data from the same registry. The delay does not sleep, and
 * the retry test reads its Waited total to check the time asked for.
 */
using Xunit;
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Removal;
using ZalsaNia.Platform.Windows;

namespace ZalsaNia.Tests;

/// <summary>
/// Uninstall one program: its own uninstaller runs, the removal is verified against the Uninstall keys,
/// and only then are its leftovers scanned.
/// </summary>
public sealed class UninstallCoordinatorTests : IDisposable
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FooEditor";
    private const string SettingsKey = @"SOFTWARE\Foo Editor";
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-uninstall-").FullName;
    private readonly MemoryRegistry _registry = new();
    /// <summary>
    /// Shared by both tests through Coordinator; only the StillPresent test reads Waited.
    /// </summary>
    private readonly InstantDelay _delay = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task An_uninstaller_that_removes_the_program_gives_Removed_with_its_leftovers()
    {
        var app = Install();

        var result = await Coordinator(new FakeNativeUninstaller(_registry)).RunAsync(app);

        Assert.Equal(UninstallFlowStatus.Removed, result.Status);
        // One check with zero wait: the Uninstall key was already gone at the first check.
        Assert.Equal(new UninstallVerification(1, TimeSpan.Zero, false), result.Verification);
        // The install folder went with the uninstaller; the data folder and settings key stayed.
        Assert.Collection(result.Leftovers.Actions,
            a => Assert.Equal(Path.Combine(_dir, "AppData", "Foo Editor"), Assert.IsType<FileRemoval>(a).Target.FullPath),
            a => Assert.Equal(SettingsKey, Assert.IsType<RegistryRemoval>(a).Target.KeyPath));
    }

    [Fact]
    public async Task An_uninstaller_that_leaves_the_program_listed_gives_StillPresent_after_the_retries()
    {
        var app = Install();

        var result = await Coordinator(new FakeNativeUninstaller(_registry) { LeavesKey = true }).RunAsync(app);

        var policy = UninstallVerificationPolicy.Default;
        Assert.Equal(UninstallFlowStatus.StillPresent, result.Status);
        // With the key left behind, every check finds the program, so there is the first check
        // plus one per retry, with RetryDelay waited before each retry. With two retries, for
        // example, that is three checks and twice RetryDelay.
        Assert.Equal(policy.MaxRetries + 1, result.Verification.Checks);
        Assert.Equal(policy.RetryDelay * policy.MaxRetries, _delay.Waited);
        // The live program's files are never offered as leftovers.
        Assert.Empty(result.Leftovers.Actions);
    }

    private InstalledApplication Install()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "Programs", "Foo Editor")).FullName;
        File.WriteAllText(Path.Combine(folder, "foo.exe"), "exe");
        Directory.CreateDirectory(Path.Combine(_dir, "AppData", "Foo Editor"));
        _registry.Set(RegistryHive.LocalMachine, UninstallKey, "DisplayName", "Foo Editor")
            .Set(RegistryHive.LocalMachine, UninstallKey, "InstallLocation", folder)
            .Set(RegistryHive.LocalMachine, UninstallKey, "UninstallString", Path.Combine(folder, "uninstall.exe"))
            .Set(RegistryHive.CurrentUser, SettingsKey, "Theme", "Dark");
        // Assert.Single also guards that the inventory finds exactly this one program in the
        // registry the test just filled.
        return Assert.Single(new ApplicationInventory(_registry).Enumerate());
    }

    // As App.xaml.cs builds it, with the restore-point setting off.
    private UninstallCoordinator Coordinator(INativeUninstaller native) =>
        new(new WindowsRestorePointService(() => false), native, new ApplicationInventory(_registry),
            new LeftoverScanner(new WindowsFileSystemReader(), _registry, new LeftoverScanOptions([Path.Combine(_dir, "AppData")])),
            new SharedComponentGuard([new SharedDllsSource(_registry), new MsiComponentSource(_registry)]),
            new FixedClock(), _delay);
}
