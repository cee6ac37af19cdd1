/*
 * Checks the Windows file system reader against a temp folder. Enumerate walks the whole tree
 * below the root, leaving out the root itself, with directories at size 0 and files at their byte
 * length. EnumerateChildren stays one level deep. A missing root gives empty results from both and
 * false from Exists.
 */
using ZalsaNia.Core;
using ZalsaNia.Platform.Windows;
using Xunit;

namespace ZalsaNia.Tests;

public sealed class WindowsFileSystemReaderTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zalsania-fs-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Enumerate_ListsTheWholeTreeWithFileSizesAndDirectoriesAtZero()
    {
        Directory.CreateDirectory(Path.Combine(_root, "sub", "deeper"));
        File.WriteAllBytes(Path.Combine(_root, "top.bin"), new byte[10]);
        File.WriteAllBytes(Path.Combine(_root, "sub", "deeper", "leaf.bin"), new byte[25]);

        var entries = new WindowsFileSystemReader().Enumerate(_root);

        // Results are sorted ordinally before comparing, so the reader's own order does not
        // matter. The root is absent from the expected list, and sub comes before top.bin because
        // s sorts before t.
        Assert.Equal(
            new[]
            {
                new FileSystemEntry(Path.Combine(_root, "sub"), true, 0),
                new FileSystemEntry(Path.Combine(_root, "sub", "deeper"), true, 0),
                new FileSystemEntry(Path.Combine(_root, "sub", "deeper", "leaf.bin"), false, 25),
                new FileSystemEntry(Path.Combine(_root, "top.bin"), false, 10),
            },
            entries.OrderBy(e => e.FullPath, StringComparer.Ordinal));
    }

    [Fact]
    public void EnumerateChildren_ListsOnlyTheImmediateChildren()
    {
        Directory.CreateDirectory(Path.Combine(_root, "sub"));
        File.WriteAllBytes(Path.Combine(_root, "sub", "inner.bin"), new byte[3]);
        File.WriteAllBytes(Path.Combine(_root, "top.bin"), new byte[7]);

        var children = new WindowsFileSystemReader().EnumerateChildren(_root);

        // inner.bin sits one level down inside sub, so it must not appear here.
        Assert.Equal(
            new[]
            {
                new FileSystemEntry(Path.Combine(_root, "sub"), true, 0),
                new FileSystemEntry(Path.Combine(_root, "top.bin"), false, 7),
            },
            children.OrderBy(e => e.FullPath, StringComparer.Ordinal));
    }

    [Fact]
    public void AMissingRootYieldsNothing()
    {
        var missing = Path.Combine(_root, "gone");
        var reader = new WindowsFileSystemReader();

        // A root that does not exist gives an empty sequence from both calls.
        Assert.Empty(reader.Enumerate(missing));
        Assert.Empty(reader.EnumerateChildren(missing));
        Assert.False(reader.Exists(missing));
    }
}
