using System.Collections.Immutable;
using ZalsaNia.Core.Removal;

namespace ZalsaNia.Core.Mru;

/// <summary>
/// One populated recent-list location found by <see cref="MruScanner"/> — the registry
/// key path (plain text for display), which per-category explanation applies, and the
/// concrete quarantine-first clear actions the user's selection drives.
/// </summary>
public sealed record MruItem(
    string                      Category,
    string                      KeyPath,
    ImmutableArray<RegistryRemoval> ClearActions)
{
    /// <summary>
    /// How many MRU entries this one location comprises — one removal action per
    /// populated value, so this doubles as the "entry count" the UI shows next to a
    /// by-location row.
    /// </summary>
    public int EntryCount => ClearActions.Length;
}
