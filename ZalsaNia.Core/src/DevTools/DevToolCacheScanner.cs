using System.Collections.Immutable;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.DevTools;

/// <summary>
/// Discovers developer caches and build artifacts on disk. Stateless: each
/// <c>Scan</c> re-reads the filesystem.
/// </summary>
public sealed class DevToolCacheScanner
{
    private readonly IFileSystemReader _fileSystem;
    private readonly DevToolScanOptions _options;

    public DevToolCacheScanner(
        IFileSystemReader fileSystem,
        DevToolScanOptions options)
    {
        _fileSystem = fileSystem;
        _options = options;
    }

    /// <summary>Sizes every configured location whose directory exists, ignoring
    /// non-existent and blank-path entries.</summary>
    public IReadOnlyList<DevToolCache> Scan()
    {
        var caches = new List<DevToolCache>();

        // Blank paths are dropped before the existence check, so a location with an empty or
        // whitespace path never reaches the file system.
        foreach (DevToolCacheLocation location in _options.Locations
                     .Where(l => !string.IsNullOrWhiteSpace(l.Path)))
        {
            // A location whose directory is missing yields no entry at all, rather than one sized
            // zero.
            if (!_fileSystem.Exists(location.Path))
                continue;

            // Only file entries are summed; directory entries are skipped so their sizes are not
            // counted on top of the files inside them.
            long size = _fileSystem.Enumerate(location.Path)
                .Where(e => !e.IsDirectory)
                .Sum(e => e.SizeBytes);

            caches.Add(new DevToolCache(
                location.Category,
                location.Tool,
                location.Description,
                location.Path,
                size));
        }

        return caches;
    }
}
