using System.Collections.Immutable;
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;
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
        var broken = new RegistryEntry(RegistryHive.CurrentUser, RunKey, "Gone", @"""C:\Gone\gone.exe"" /tray");
        var registry = new MemoryRegistry(
            broken,
            // Autoruns parks disabled entries in a subkey; they are not autostart entries.
            new RegistryEntry(RegistryHive.CurrentUser, RunKey + @"\AutorunsDisabled", "Parked", @"C:\Gone\parked.exe"),
            new RegistryEntry(RegistryHive.CurrentUser, RunKey, "", @"C:\Gone\default.exe"),
            new RegistryEntry(RegistryHive.CurrentUser, RunKey, "Present", @"C:\Here\here.exe"));
        var files = new ExistingFiles(@"C:\Here\here.exe");
        var scanner = new DeepCleanScanner(registry, files, new ApplicationInventory(registry),
            new SharedComponentGuard([]), new DeepCleanOptions([]));

        var plan = scanner.Scan();

        var action = Assert.IsType<RegistryRemoval>(Assert.Single(plan.Actions));
        Assert.Equal(broken, action.Target);
        Assert.Equal(Confidence.High, action.Confidence);
    }

    private sealed class MemoryRegistry(params RegistryEntry[] entries) : IRegistryReader
    {
        // Like the Windows reader, values of subkeys below keyPath are yielded too.
        public IEnumerable<RegistryEntry> Enumerate(RegistryHive hive, string keyPath) =>
            entries.Where(e => e.Hive == hive &&
                (string.Equals(e.KeyPath, keyPath, StringComparison.OrdinalIgnoreCase) ||
                 e.KeyPath.StartsWith(keyPath + @"\", StringComparison.OrdinalIgnoreCase)));
    }

    private sealed class ExistingFiles(params string[] paths) : IFileSystemReader
    {
        public IEnumerable<FileSystemEntry> Enumerate(string rootPath) => [];
        public bool Exists(string path) => paths.Contains(path, StringComparer.OrdinalIgnoreCase);
        public IEnumerable<FileSystemEntry> EnumerateChildren(string path) => [];
        public string? TryReadText(string path) => null;
    }
}
