/*
 * Decides which processes holding a lock may be stopped. CanStop refuses critical-kind holders,
 * process IDs below 5, the caller's own processes, and protected or blank names. Partition applies
 * CanStop to a list after dropping nulls and repeated IDs, and splits the rest into stoppable and
 * excluded arrays.
 */
using System.Collections.Immutable;

namespace ZalsaNia.Core.Removal;

public static class LockReleasePolicy
{
    /// <summary>
    /// IDs 0 through 4 are always refused; for example, ID 4 returns false before any name check.
    /// </summary>
    private const int LowestRealProcessId = 5;

    /// <summary>
    /// Matched ignoring case, after IsProtectedName trims the name and, if needed, strips a
    /// trailing .exe.
    /// </summary>
    private static readonly ImmutableHashSet<string> ProtectedNames =
        ImmutableHashSet.Create(StringComparer.OrdinalIgnoreCase,
            "system", "registry", "idle", "system idle process", "memory compression",
            "secure system", "smss", "csrss", "wininit", "winlogon", "services",
            "lsass", "lsaiso", "svchost", "dwm", "desktop window manager", "fontdrvhost",
            "sihost", "ctfmon", "trustedinstaller", "msmpeng", "securityhealthservice",
            "wudfhost", "audiodg");

    public static bool CanStop(
        LockingProcess holder,
        IReadOnlySet<int> ownProcessIds)
    {
        ArgumentNullException.ThrowIfNull(holder);
        ArgumentNullException.ThrowIfNull(ownProcessIds);

        if (holder.Kind == LockingProcessKind.Critical)
            return false;

        if (holder.ProcessId < LowestRealProcessId)
            return false;

        if (ownProcessIds.Contains(holder.ProcessId))
            return false;

        return !IsProtectedName(holder.Name);
    }

    public static (
        ImmutableArray<LockingProcess> Stoppable,
        ImmutableArray<LockingProcess> Excluded
    ) Partition(
        IEnumerable<LockingProcess> holders,
        IReadOnlySet<int> ownProcessIds)
    {
        ArgumentNullException.ThrowIfNull(holders);

        var stoppable = ImmutableArray.CreateBuilder<LockingProcess>();
        var excluded = ImmutableArray.CreateBuilder<LockingProcess>();
        var seenProcessIds = new HashSet<int>();

        foreach (var holder in holders)
        {
            // Only the first holder seen for a process ID is classified. Later duplicates are
            // dropped from both outputs, so the two arrays together can be shorter than the input.
            if (holder is null || !seenProcessIds.Add(holder.ProcessId))
                continue;

            if (CanStop(holder, ownProcessIds))
            {
                stoppable.Add(holder);
            }
            else
            {
                excluded.Add(holder);
            }
        }

        return (stoppable.ToImmutable(), excluded.ToImmutable());
    }

    private static bool IsProtectedName(string name)
    {
        // A blank or missing name counts as protected, so an unnamed holder is never stopped.
        if (string.IsNullOrWhiteSpace(name))
            return true;

        var normalized = name.Trim();

        if (ProtectedNames.Contains(normalized))
            return true;

        // For example, " LSASS.EXE " trims to "LSASS.EXE", misses the set, and then "LSASS"
        // matches.
        if (normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return ProtectedNames.Contains(normalized[..^4]);

        return false;
    }
}
