using System.Collections.Immutable;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Removal;

/// <summary>
/// Configurable roots for <see cref="LeftoverScanner"/>. Each list can be extended by the caller if a
/// particular install location is known ahead of time.
/// </summary>
public sealed record LeftoverScanOptions(ImmutableArray<string> DataRoots)
{
    /// <summary>
    /// Static directories scanned for SHORTCUTS (<c>.lnk</c> files) that point into an install being
    /// removed or share its name.
    /// </summary>
    public ImmutableArray<string> ShortcutRoots { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>
    /// Registry keys holding <c>MuiCache</c> entries, each value's name a file path of a program the
    /// shell has seen. Values naming a file under an install location that no longer exists are
    /// reported as orphaned.
    /// </summary>
    public ImmutableArray<(RegistryHive Hive, string KeyPath)> MuiCacheKeys { get; init; } =
        ImmutableArray<(RegistryHive, string)>.Empty;

    /// <summary>
    /// Registry keys holding <c>App Paths</c> entries, each naming an executable path. Entries pointing
    /// at an executable under the application's install location that no longer exists are reported as
    /// orphaned.
    /// </summary>
    public ImmutableArray<(RegistryHive Hive, string KeyPath)> AppPathsKeys { get; init; } =
        ImmutableArray<(RegistryHive, string)>.Empty;

    /// <summary>
    /// The Prefetch launch-cache directory, scanned for the removed application's executable once its
    /// install location is gone. Null or empty disables that path.
    /// </summary>
    public string? PrefetchDirectory { get; init; }

    /// <summary>
    /// Windows usage-history caches searched for entries that reference a deleted file of the
    /// application (<see cref="UsageCacheLocation"/>). Empty disables the path.
    /// </summary>
    public ImmutableArray<UsageCacheLocation> UsageCaches { get; init; } = ImmutableArray<UsageCacheLocation>.Empty;

    /// <summary>
    /// Known-Folder GUID → filesystem path translations for usage-cache entries stored as
    /// <c>{GUID}\path</c>. An entry naming a folder outside this set resolves to nothing and is skipped.
    /// </summary>
    public ImmutableArray<(string Guid, string Path)> KnownFolders { get; init; } =
        ImmutableArray<(string, string)>.Empty;
}
