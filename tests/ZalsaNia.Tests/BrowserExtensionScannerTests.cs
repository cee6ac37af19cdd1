/*
 * Checks BrowserExtensionScanner on an in-memory file system. It covers reading an installed
 * extension's manifest from the right version folder, and deciding from a path whether it lies
 * inside a Chromium profile's Extensions folder. MemoryFiles serves folder listings and file texts
 * from two dictionaries.
 */
using System.Collections.Immutable;
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.BrowserExtensions;
using Xunit;

namespace ZalsaNia.Tests;

public sealed class BrowserExtensionScannerTests
{
    private const string UserData = @"C:\Users\u\AppData\Local\Google\Chrome\User Data";
    private const string Id = "abcdefghijklmnopabcdefghijklmnop";

    private static BrowserExtensionScanner Scanner(IFileSystemReader files) =>
        new(files, new BrowserExtensionScanOptions([new ChromiumProfileRoot("Chrome", UserData)], []));

    [Fact]
    public void ScanInstalled_ReadsTheHighestVersionFolder()
    {
        // The scanner joins paths with Path.Combine, so the fake is keyed the same way.
        var profile = Path.Combine(UserData, "Default");
        var idDir = Path.Combine(profile, "Extensions", Id);
        var files = new MemoryFiles();
        files.Children[UserData] = [new FileSystemEntry(profile, true, 0)];
        files.Children[Path.Combine(profile, "Extensions")] = [new FileSystemEntry(idDir, true, 0)];
        // A plain string comparison would rank "9.0_0" highest, since '9' sorts after '1'. The
        // expected name "New" shows versions are compared as numbers.
        files.Children[idDir] =
        [
            new FileSystemEntry(Path.Combine(idDir, "10.0_0"), true, 0),
            new FileSystemEntry(Path.Combine(idDir, "9.0_0"), true, 0),
        ];
        files.Texts[Path.Combine(idDir, "9.0_0", "manifest.json")] = """{"name":"Old","version":"9.0"}""";
        files.Texts[Path.Combine(idDir, "10.0_0", "manifest.json")] =
            """{"name":"New","version":"10.0","host_permissions":["<all_urls>"]}""";

        var extension = Assert.Single(Scanner(files).ScanInstalled());

        Assert.Equal(("New", "10.0"), (extension.Name, extension.Version));
        // The manifest's host_permissions entries carry through unchanged as HostPermissions.
        Assert.Equal<string>(["<all_urls>"], extension.HostPermissions);
    }

    /// <summary>
    /// The second row shares the root text but continues with " Backup" instead of a separator. The
    /// third sits under Cache rather than Extensions. Both must be rejected.
    /// </summary>
    [Theory]
    [InlineData(UserData + @"\Default\Extensions\" + Id, true)]
    [InlineData(UserData + @" Backup\Default\Extensions\" + Id, false)]
    [InlineData(UserData + @"\Default\Cache\" + Id, false)]
    public void IsExtensionOrigin_NeedsTheRootUpToASeparator(string description, bool expected) =>
        Assert.Equal(expected, Scanner(new MemoryFiles()).IsExtensionOrigin(description));

    private sealed class MemoryFiles : IFileSystemReader
    {
        public Dictionary<string, ImmutableArray<FileSystemEntry>> Children { get; } = [];
        public Dictionary<string, string> Texts { get; } = [];

        /// <summary>
        /// Recursive enumeration yields nothing for any root, so the fake tree is reachable only
        /// through the Children listings.
        /// </summary>
        public IEnumerable<FileSystemEntry> Enumerate(string rootPath) => [];
        /// <summary>
        /// A path exists if it is either a listed folder or a stored file.
        /// </summary>
        public bool Exists(string path) => Children.ContainsKey(path) || Texts.ContainsKey(path);
        public IEnumerable<FileSystemEntry> EnumerateChildren(string path) =>
            Children.TryGetValue(path, out var children) ? children : [];
        /// <summary>
        /// Unknown paths read as null, the same as an unreadable file.
        /// </summary>
        public string? TryReadText(string path) => Texts.GetValueOrDefault(path);
    }
}
