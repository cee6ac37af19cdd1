using Xunit;
using ZalsaNia.Core;
using ZalsaNia.Core.Autoruns;
using ZalsaNia.Platform.Windows;

namespace ZalsaNia.Tests;

/// <summary>
/// Startup apps: the Run values and the Startup folder's own files are listed, each switched on
/// unless Task Manager's StartupApproved data says off; desktop.ini and subfolders are not apps.
/// </summary>
public sealed class StartupAppsTests : IDisposable
{
    private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private readonly string _startup = Directory.CreateTempSubdirectory("zalsania-startup-").FullName;

    public void Dispose() => Directory.Delete(_startup, recursive: true);

    [Fact]
    public void Scan_ListsRunValuesAndTheStartupFoldersOwnShortcuts()
    {
        File.WriteAllText(Path.Combine(_startup, "Foo.lnk"), "");
        File.WriteAllText(Path.Combine(_startup, "desktop.ini"), "");
        Directory.CreateDirectory(Path.Combine(_startup, "Old"));
        File.WriteAllText(Path.Combine(_startup, "Old", "Bar.lnk"), "");
        var registry = new MemoryRegistry()
            .Set(RegistryHive.CurrentUser, Run, "Sync", @"C:\Sync\sync.exe")
            .Set(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "Sync", "030000");
        var scanner = new AutorunScanner(registry, new WindowsFileSystemReader(),
            new AutorunScanOptions([new StartupFolderRoot(_startup, RegistryHive.CurrentUser)]));

        var entries = scanner.Scan();

        Assert.Equal(
            [("Sync", @"C:\Sync\sync.exe", false), ("Foo.lnk", Path.Combine(_startup, "Foo.lnk"), true)],
            entries.Select(e => (e.Name, e.Command, e.IsEnabled)));
    }
}
