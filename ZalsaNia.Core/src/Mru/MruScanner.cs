using System.Collections.Immutable;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Removal;

namespace ZalsaNia.Core.Mru;

/// <summary>
/// Enumerates known recent-list locations for populated entries, producing quarantine-
/// first clear actions. Narrow and honest: only the configured locations
/// (see <see cref="MruScanOptions"/>) are covered, never anything invented for all
/// of Windows. A location that is missing or unreadable is simply absent from the result.
/// </summary>
public sealed class MruScanner
{
    private readonly IRegistryReader  registry;
    private readonly MruScanOptions   options;

    // Single source of truth for the user-facing reason string.
    private const string ClearReason = "Recent-list (MRU) entry cleared via History cleaner.";

    public MruScanner(IRegistryReader registry, MruScanOptions options)
    {
        this.registry = registry;
        this.options  = options;
    }

    public IReadOnlyList<MruItem> Scan()
    {
        var items = new List<MruItem>();

        foreach (var location in options.Locations)
        {
            var clears = ImmutableArray.CreateBuilder<RegistryRemoval>();

            // Entries are checked one by one; only named values inside the allowed scope become
            // removal actions.
            foreach (var entry in registry.Enumerate(location.Hive, location.KeyPath))
            {
                // Only count values that actually hold an MRU entry to clear —
                // never claim a count higher than the entries shown.
                // Any value with a non-empty name counts.
                if (string.IsNullOrEmpty(entry.ValueName))
                {
                    continue;
                }

                // DirectValues matches the location's own key only, never descendants -
                // compared case-insensitively.
                if (location.Scope == MruScope.DirectValues
                    && !string.Equals(entry.KeyPath, location.KeyPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Every clear is tagged Exact, which keeps it out of the Shared tier that
                // ExecuteApprovedAsync would skip.
                clears.Add(new RegistryRemoval(entry, Confidence.Exact, ClearReason));
            }

            // A location with no qualifying entries produces no item, so the UI never shows a row
            // with a zero count.
            if (clears.Count > 0)
            {
                items.Add(new MruItem(location.Category, location.KeyPath, clears.ToImmutable()));
            }
        }

        return items;
    }
}
