/*
 * Checks ApplicationInventory against an in-memory registry. It covers which subkeys of the
 * Uninstall roots become programs, how their raw string values become typed details, which keys
 * are skipped, and how one id found under several roots collapses to one entry. Each test builds a
 * MemoryRegistry, enumerates it and asserts on the returned list.
 */
using ZalsaNia.Core;
using ZalsaNia.Core.Applications;
using Xunit;

namespace ZalsaNia.Tests;

public sealed class ApplicationInventoryTests
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UninstallWow = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    [Fact]
    public void Enumerate_ListsEachProgramOfTheUninstallKeysWithItsDetails()
    {
        // Neither the root's own default value nor the Plugins value under a deeper subkey may
        // yield a program. Only the direct subkeys AcmeEditor (machine-wide) and NotesApp (per
        // user) count.
        var registry = new MemoryRegistry()
            .Set(RegistryHive.LocalMachine, Uninstall, null, "the root's default value")
            .Set(RegistryHive.LocalMachine, $@"{Uninstall}\AcmeEditor", "DisplayName", "Acme Editor")
            .Set(RegistryHive.LocalMachine, $@"{Uninstall}\AcmeEditor", "Publisher", "Acme")
            .Set(RegistryHive.LocalMachine, $@"{Uninstall}\AcmeEditor", "DisplayVersion", "2.1")
            .Set(RegistryHive.LocalMachine, $@"{Uninstall}\AcmeEditor", "InstallLocation", @"C:\Program Files\Acme")
            .Set(RegistryHive.LocalMachine, $@"{Uninstall}\AcmeEditor", "UninstallString", @"""C:\Program Files\Acme\unins000.exe""")
            .Set(RegistryHive.LocalMachine, $@"{Uninstall}\AcmeEditor", "EstimatedSize", "2048")
            .Set(RegistryHive.LocalMachine, $@"{Uninstall}\AcmeEditor", "InstallDate", "20240115")
            .Set(RegistryHive.LocalMachine, $@"{Uninstall}\AcmeEditor", "DisplayIcon", @"C:\Program Files\Acme\editor.exe,0")
            // A value of a deeper subkey belongs to no program of its own.
            .Set(RegistryHive.LocalMachine, $@"{Uninstall}\AcmeEditor\Plugins", "DisplayName", "Plugin list")
            .Set(RegistryHive.CurrentUser, $@"{Uninstall}\NotesApp", "DisplayName", "Notes");

        var programs = new ApplicationInventory(registry).Enumerate();

        Assert.Equal(["AcmeEditor", "NotesApp"], programs.Select(p => p.Id));
        // EstimatedSize "2048" is read as kilobytes, giving 2048 × 1024 = 2,097,152 bytes.
        // InstallDate "20240115" becomes 15 January 2024. No value supplies the seventh argument,
        // so it stays null.
        Assert.Equal(
            new InstalledApplication("AcmeEditor", "Acme Editor", "Acme", "2.1", @"C:\Program Files\Acme",
                @"""C:\Program Files\Acme\unins000.exe""", null, 2048L * 1024, new DateOnly(2024, 1, 15))
            {
                DisplayIcon = @"C:\Program Files\Acme\editor.exe,0",
            },
            programs[0]);
    }

    [Theory]
    [InlineData("Publisher", "Acme")]
    [InlineData("DisplayName", " ")]
    [InlineData("SystemComponent", "1")]
    public void Enumerate_LeavesOutAKeyWithoutADisplayNameOrMarkedAsSystemComponent(string valueName, string data)
    {
        // Row by row: Publisher alone leaves the key without a DisplayName; " " is a
        // whitespace-only name; SystemComponent "1" hides the key even though DisplayName
        // "Runtime" is set. The first Set passes null data for the first two rows.
        var registry = new MemoryRegistry()
            .Set(RegistryHive.LocalMachine, $@"{Uninstall}\Hidden", "DisplayName", valueName == "SystemComponent" ? "Runtime" : null)
            .Set(RegistryHive.LocalMachine, $@"{Uninstall}\Hidden", valueName, data);

        Assert.Empty(new ApplicationInventory(registry).Enumerate());
    }

    [Fact]
    public void Enumerate_ListsAProgramUnderTwoRootsOnceWithTheMachineWide64BitEntry()
    {
        // The same id appears three times, once as lower-case "shared" under the 32-bit view. A
        // single result means ids match ignoring case. The 64-bit machine-wide entry wins even
        // though it is written last.
        var registry = new MemoryRegistry()
            .Set(RegistryHive.CurrentUser, $@"{Uninstall}\Shared", "DisplayName", "Shared (per user)")
            .Set(RegistryHive.LocalMachine, $@"{UninstallWow}\shared", "DisplayName", "Shared (32-bit)")
            .Set(RegistryHive.LocalMachine, $@"{Uninstall}\Shared", "DisplayName", "Shared");

        var program = Assert.Single(new ApplicationInventory(registry).Enumerate());

        Assert.Equal("Shared", program.DisplayName);
    }
}
