using System.Collections.Immutable;

namespace ZalsaNia.Core.Snapshots;

/// <summary>
/// Computes what an installed application added by comparing two snapshots: the pre-install
/// baseline and the post-install state. Registry values are matched by hive, key, and value
/// name; file-system entries by full path (case-insensitive).
/// </summary>
public static class SnapshotDiffer
{
    public static SnapshotDiff Diff(SystemSnapshot before, SystemSnapshot after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // Registry identity lowercases key path and value name, so a key that only changed case
        // between captures is not reported as added.
        var beforeRegistryKeys = before.RegistryEntries
            .Select(RegistryIdentity)
            .ToHashSet();
        // Only additions are detected; entries present before but missing after never appear in
        // the diff.
        var addedRegistry = after.RegistryEntries
            .Where(e => !beforeRegistryKeys.Contains(RegistryIdentity(e)))
            .ToImmutableArray();

        // File paths compare case-insensitively, so two after-entries differing only in case are
        // both treated as pre-existing when either spelling existed before.
        var beforeFilePaths = before.FileSystemEntries
            .Select(e => e.FullPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var addedFiles = after.FileSystemEntries
            .Where(e => !beforeFilePaths.Contains(e.FullPath))
            .ToImmutableArray();

        return new SnapshotDiff(addedRegistry, addedFiles);
    }

    /// <summary>
    /// A null value name stays null, so it is a distinct identity from any named value under the
    /// same key.
    /// </summary>
    private static (RegistryHive Hive, string Key, string? ValueName) RegistryIdentity(RegistryEntry e) =>
        (e.Hive, e.KeyPath.ToLowerInvariant(), e.ValueName?.ToLowerInvariant());
}
