using System.Collections.Immutable;

namespace ZalsaNia.Core.Snapshots;

/// <summary>What changed between a pre-install snapshot and a post-install snapshot.</summary>
public sealed record SnapshotDiff(
    ImmutableArray<RegistryEntry> AddedRegistryEntries,
    ImmutableArray<FileSystemEntry> AddedFileSystemEntries);
