using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Tests;

/// <summary>
/// Stands in for WindowsNativeUninstaller, the program's own uninstaller: it deletes the program's
/// Uninstall key from the registry fake and its install folder from disk, then exits with Completed.
/// Either can be left behind, as uninstallers that quietly refuse or leave their folder do.
/// </summary>
internal sealed class FakeNativeUninstaller(MemoryRegistry registry) : INativeUninstaller
{
    private static readonly (RegistryHive Hive, string Root)[] UninstallRoots =
    [
        (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.CurrentUser, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
    ];

    /// <summary>The program stays listed: the uninstaller exits without removing it.</summary>
    public bool LeavesKey { get; init; }

    /// <summary>The install folder stays on disk after the program is gone.</summary>
    public bool LeavesFolder { get; init; }

    public Task<NativeUninstallResult> RunAsync(InstalledApplication application, bool preferQuiet = true,
        Func<bool>? removalConfirmed = null, CancellationToken ct = default)
    {
        if (!LeavesKey)
        {
            foreach (var (hive, root) in UninstallRoots)
                registry.Remove(hive, $@"{root}\{application.Id}");
        }

        if (!LeavesFolder && Directory.Exists(application.InstallLocation))
            Directory.Delete(application.InstallLocation, recursive: true);

        return Task.FromResult(new NativeUninstallResult(NativeUninstallOutcome.Completed, 0, application.UninstallString));
    }
}
