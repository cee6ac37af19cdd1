using System.Collections.Immutable;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Removal;

/// <summary>
/// A part of the system that other installed software relies on but that the
/// application being removed merely happens to need too.
/// </summary>
/// <remarks>
/// Kept behind an interface so the Windows-specific knowledge of where shared
/// components are registered stays out of the cross-platform core, and so the
/// guard can be exercised in tests without a registry.
/// </remarks>
public interface ISharedComponentSource
{
    /// <summary>The full paths of files other software also depends on.</summary>
    /// <returns>Absolute paths.</returns>
    IEnumerable<string> SharedFilePaths();
}

/// <summary>
/// Reads the Windows shared-components registry, so an uninstall's plan never
/// deletes a library another program is still using.
/// </summary>
/// <param name="registry">The registry reader.</param>
/// <remarks>
/// <para>
/// This is one of the safety mechanisms the whole tool rests on. There is no
/// mechanical way to tell whether a file is used by exactly one program or many;
/// the only authoritative record Windows keeps about sharing is the
/// <c>SharedDLLs</c> key, which reference-counts every file any installer has
/// added a dependency on.
/// </para>
/// <para>
/// The rule follows that record directly: a value carrying a reference count of
/// two or more is already owned by something other than the application being
/// removed, and is treated as shared. A value whose data will not parse as a
/// count is treated as shared too — when the record is ambiguous, the
/// conservative answer is the one the rest of the tool is built on.
/// </para>
/// </remarks>
public sealed class SharedDllsSource : ISharedComponentSource
{
    /// <summary>
    /// The registry keys where shared files are reference-counted.
    /// </summary>
    private static readonly (RegistryHive Hive, string Path)[] SharedDllKeys =
    [
        (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs"),
        (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\SharedDLLs"),
    ];

    private readonly IRegistryReader _registry;

    /// <summary>Builds the source.</summary>
    /// <param name="registry">The registry reader.</param>
    public SharedDllsSource(IRegistryReader registry)
    {
        _registry = registry;
    }

    /// <inheritdoc />
    public IEnumerable<string> SharedFilePaths()
    {
        // Both the native and the WOW6432Node views are read, so a file counted only by a 32-bit
        // installer is still protected.
        foreach (var (hive, path) in SharedDllKeys)
        {
            // A key may appear in both views; duplicates are harmless because LoadSharedPaths
            // collects into a set.
            foreach (var entry in _registry.Enumerate(hive, path))
            {
                var name = entry.ValueName;

                // Empty or null value names are skipped, since they name no file; the value name,
                // not the data, is the path.
                if (name is not null && name.Length > 0 && IsSharedByRefcount(entry.Data))
                {
                    yield return name;
                }
            }
        }
    }

    /// <summary>
    /// For example "1" is not shared, while "2", "37" or "abc" are; "0" and negative counts parse
    /// and are not shared.
    /// </summary>
    private static bool IsSharedByRefcount(string data)
    {
        // A count below 2 is the installing application's own claim; anything it
        // could not read cleanly is left to be decided as shared, never removed.
        return !int.TryParse(
                   data,
                   System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out var refCount)
               || refCount >= 2;
    }
}

/// <summary>
/// Re-reads a removal plan against what else on the system depends on the
/// items in it.
/// </summary>
/// <remarks>
/// <para>
/// Plans built from a traced install's snapshot and from a leftover scan of an
/// inventory entry both pass through here. Rescoring rather than deleting keeps
/// the action visible, so the person approving the plan still sees what was
/// considered and why it was held back.
/// </para>
/// </remarks>
public sealed class SharedComponentGuard
{
    /// <summary>
    /// Sources are enumerated again on every Apply, so each plan sees the current registry rather
    /// than a list taken at construction.
    /// </summary>
    private readonly IEnumerable<ISharedComponentSource> _sources;

    /// <summary>Builds the guard.</summary>
    /// <param name="sources">Where shared components are recorded.</param>
    public SharedComponentGuard(IEnumerable<ISharedComponentSource> sources)
    {
        _sources = sources;
    }

    /// <summary>
    /// Returns a copy of <paramref name="plan"/> with any action that targets a
    /// shared component downgraded to <see cref="Confidence.Shared"/>.
    /// </summary>
    /// <param name="plan">The plan to re-read.</param>
    /// <returns>
    /// The rescored plan, or <paramref name="plan"/> itself when no shared
    /// component is recorded.
    /// </returns>
    public RemovalPlan Apply(RemovalPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Loaded once per plan, not once per action, so registry reads do not grow with the plan's
        // size.
        var shared = LoadSharedPaths();

        if (shared.Count == 0)
        {
            // Returning the same instance lets callers tell by reference whether anything could
            // have been rescored.
            return plan;
        }

        // Actions keep their order and count; only shared file removals change, so a reviewer sees
        // every item originally planned.
        var rescored = plan.Actions
            .Select(action => Rescore(action, shared))
            .ToImmutableArray();

        return plan with { Actions = rescored };
    }

    private static RemovalAction Rescore(RemovalAction action, HashSet<string> sharedPaths)
    {
        // Only file removals are rescored; registry and other actions pass through untouched.
        if (action is not FileRemoval file)
        {
            return action;
        }

        // A shared component protects its whole directory tree, not just the one
        // exact path in the record: a removal plan aimed at a directory holding a
        // shared component would delete it out from under its other users.
        var isShared = file.Target.IsDirectory
            ? ContainsSharedPath(file.Target.FullPath, sharedPaths)
            : sharedPaths.Contains(file.Target.FullPath);

        if (!isShared)
        {
            return action;
        }

        // Confidence is lowered instead of the action being dropped, which leaves the decision
        // visible to whoever approves the plan.
        return file with
        {
            Confidence = Confidence.Shared,
            Reason = file.Target.IsDirectory
                ? "Contains a component referenced by other installed software (shared component)."
                : "Referenced by other installed software (shared component).",
        };
    }

    /// <summary>
    /// Whether <paramref name="directory"/> is itself a shared component, or
    /// contains one somewhere beneath it.
    /// </summary>
    /// <param name="directory">The directory being considered for deletion.</param>
    /// <param name="sharedPaths">Every path the shared-components record lists.</param>
    private static bool ContainsSharedPath(string directory, HashSet<string> sharedPaths)
    {
        // Trailing separators are trimmed so "C:\App\" and "C:\App" match the same entries.
        var trimmed = directory.TrimEnd('\\', '/');

        // This scan is linear in the number of shared paths for each directory action, unlike the
        // set lookup used for files.
        foreach (var shared in sharedPaths)
        {
            if (string.Equals(shared, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A shared component nested anywhere under the directory being
            // removed is still needed by someone else — not just one at its
            // child path.
            if (shared.Length > trimmed.Length + 1
                && shared.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase)
                && (shared[trimmed.Length] == '\\' || shared[trimmed.Length] == '/'))
            {
                return true;
            }
        }

        return false;
    }

    private HashSet<string> LoadSharedPaths()
    {
        // Case-insensitive comparison: the same file is recorded under whatever
        // case the installer happened to use, and a path from the filesystem
        // differs again. A case-sensitive match would miss shared files and
        // delete ones another program still needs.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in _sources)
        {
            foreach (var path in source.SharedFilePaths())
            {
                // Duplicates across sources collapse here under the case-insensitive comparer.
                paths.Add(path);
            }
        }

        return paths;
    }
}
