/*
 * Picks an installed program's name from newly added registry values: the first non-blank
 * DisplayName value under a key path containing \Uninstall\, matched case-insensitively and
 * trimmed.
 */
using System.Collections.Immutable;

namespace ZalsaNia.Core.Snapshots;

public static class InstalledNameDetector
{
    private const string DisplayName = "DisplayName";
    private const string UninstallSegment = @"\Uninstall\";

    public static string? Detect(ImmutableArray<RegistryEntry> addedEntries)
    {
        // A default array is treated like an empty one, so the loop never throws on it.
        if (addedEntries.IsDefaultOrEmpty)
        {
            return null;
        }

        foreach (var entry in addedEntries)
        {
            if (string.Equals(entry.ValueName, DisplayName, StringComparison.OrdinalIgnoreCase) &&
                entry.KeyPath.Contains(UninstallSegment, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(entry.Data))
            {
                return entry.Data.Trim();
            }
        }

        return null;
    }
}
