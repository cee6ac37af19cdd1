/*
 * Checks that an executable path resolves to the installed program whose install location contains
 * it. The match must hold whichever slash direction is used and with or without a trailing
 * separator. A sibling folder that only shares a name prefix must not match.
 */
using ZalsaNia.Core;
using ZalsaNia.Core.Applications;
using Xunit;

namespace ZalsaNia.Tests;

public sealed class HunterResolverTests
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// The third case expects null: Foo2 shares the characters of Foo but is not below that folder.
    /// </summary>
    [Theory]
    [InlineData("C:/Program Files/Foo", @"C:\Program Files\Foo\bin\foo.exe", "Foo")]
    [InlineData(@"C:\Program Files\Foo\", "C:/Program Files/Foo/foo.exe", "Foo")]
    [InlineData("C:/Program Files/Foo", @"C:\Program Files\Foo2\foo.exe", null)]
    public void ResolveByExecutablePath_MatchesLocationsWrittenWithEitherSeparator(
        string installLocation, string executablePath, string? expectedId)
    {
        var registry = new MemoryRegistry(
            new RegistryEntry(RegistryHive.LocalMachine, Uninstall + @"\Foo", "DisplayName", "Foo"),
            new RegistryEntry(RegistryHive.LocalMachine, Uninstall + @"\Foo", "InstallLocation", installLocation));

        var app = new HunterResolver(new ApplicationInventory(registry)).ResolveByExecutablePath(executablePath);

        Assert.Equal(expectedId, app?.Id);
    }
}
