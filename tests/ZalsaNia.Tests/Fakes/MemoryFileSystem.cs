using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Tests;

/// <summary>A disk on which only the given files and folders exist, each empty inside and unreadable.</summary>
internal sealed class MemoryFileSystem(params string[] paths) : IFileSystemReader
{
    public IEnumerable<FileSystemEntry> Enumerate(string rootPath) => [];

    public bool Exists(string path) => paths.Contains(path, StringComparer.OrdinalIgnoreCase);

    public IEnumerable<FileSystemEntry> EnumerateChildren(string path) => [];

    public string? TryReadText(string path) => null;
}
