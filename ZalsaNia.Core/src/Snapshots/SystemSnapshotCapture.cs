using System.Collections.Immutable;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Snapshots;

/// <summary>
/// Walks the in-scope registry roots and file-system roots through the read-only primitives
/// and assembles them into a point-in-time <see cref="SystemSnapshot"/>. Entries that
/// overlapped across roots (e.g. a file reachable from two root prefixes) are de-duplicated
/// before the snapshot is sealed.
/// </summary>
public sealed class SystemSnapshotCapture
{
    private readonly IRegistryReader _registry;
    private readonly IFileSystemReader _fileSystem;
    private readonly MonitorScope _scope;
    private readonly IClock _clock;

    public SystemSnapshotCapture(
        IRegistryReader registry,
        IFileSystemReader fileSystem,
        MonitorScope scope,
        IClock clock)
    {
        _registry = registry;
        _fileSystem = fileSystem;
        _scope = scope;
        _clock = clock;
    }

    public SystemSnapshot Capture()
    {
        // Overlapping registry roots can yield the same entry twice; Distinct relies on the entry
        // type's equality, so equal records collapse to one.
        var registryEntries = _scope.RegistryRoots
            .SelectMany(root => _registry.Enumerate(root.Hive, root.KeyPath))
            .Distinct()
            .ToImmutableArray();

        // Same de-duplication for files reachable from more than one root prefix.
        var fileSystemEntries = _scope.FileSystemRoots
            .SelectMany(_fileSystem.Enumerate)
            .Distinct()
            .ToImmutableArray();

        // The timestamp is read after both walks finish, so it marks the end of the capture, not
        // its start.
        return new SystemSnapshot(_clock.UtcNow, registryEntries, fileSystemEntries);
    }
}
