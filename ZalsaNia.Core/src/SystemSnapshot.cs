using System.Collections.Immutable;

namespace ZalsaNia.Core;

/// <summary>
/// The registry values and files seen at one moment. The arrays stay default when a serialized document
/// lacks them, so a reader can tell a missing array from an empty one.
/// </summary>
public sealed record SystemSnapshot(
    DateTimeOffset TakenAt,
    ImmutableArray<RegistryEntry> RegistryEntries,
    ImmutableArray<FileSystemEntry> FileSystemEntries);
