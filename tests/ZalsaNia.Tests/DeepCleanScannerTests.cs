/*
 * Checks that DeepCleanScanner treats a Run entry as broken only if it is a named value directly
 * under the Run key whose target file is missing. Such an entry is offered as a high-confidence
 * registry removal.
 */
using System.Collections.Immutable;
using ZalsaNia.Core;
using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Removal;
using Xunit;

namespace ZalsaNia.Tests;

public sealed class DeepCleanScannerTests
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    [Fact]
    public void Scan_OffersOnlyNamedRunValuesDirectlyInTheRunKey()
    {
        // The command is quoted and carries a /tray argument, so the scanner must take the path
        // out of the command line before checking it.
        var broken = new RegistryEntry(RegistryHive.CurrentUser, RunKey, "Gone", @"""C:\Gone\gone.exe"" /tray");
        var registry = new MemoryRegistry(
            broken,
            // Autoruns parks disabled entries in a subkey; they are not autostart entries.
            new RegistryEntry(RegistryHive.CurrentUser, RunKey + @"\AutorunsDisabled", "Parked", @"C:\Gone\parked.exe"),
            new RegistryEntry(RegistryHive.CurrentUser, RunKey, "", @"C:\Gone\default.exe"),
            new RegistryEntry(RegistryHive.CurrentUser, RunKey, "Present", @"C:\Here\here.exe"));
        // Only C:\Here\here.exe exists, so "Present" is skipped while "Gone" points at a missing
        // file.
        var files = new MemoryFileSystem(@"C:\Here\here.exe");
        var scanner = new DeepCleanScanner(registry, files, new ApplicationInventory(registry),
            new SharedComponentGuard([]), new DeepCleanOptions([]));

        var plan = scanner.Scan();

        var action = Assert.IsType<RegistryRemoval>(Assert.Single(plan.Actions));
        Assert.Equal(broken, action.Target);
        Assert.Equal(Confidence.High, action.Confidence);
    }
}
