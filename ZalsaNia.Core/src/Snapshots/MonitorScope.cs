/*
 * Groups registry keys, each paired with its hive, and file-system root paths.
 */
using System.Collections.Immutable;

namespace ZalsaNia.Core.Snapshots;

public sealed record RegistryScope(RegistryHive Hive, string KeyPath);

public sealed record MonitorScope(
    ImmutableArray<RegistryScope> RegistryRoots,
    ImmutableArray<string> FileSystemRoots);
