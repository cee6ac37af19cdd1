/*
 * Outcome of a lock-release attempt: stopped, protected and failed processes, plus a flag for
 * whether the shell was restarted.
 */
using System.Collections.Immutable;

namespace ZalsaNia.Core.Removal;

public sealed record LockReleaseResult(
    ImmutableArray<LockingProcess> Stopped,
    ImmutableArray<LockingProcess> Protected,
    ImmutableArray<LockingProcess> Failed,
    bool ShellRestarted = false)
{
    public static LockReleaseResult Empty { get; } = new(
        ImmutableArray<LockingProcess>.Empty,
        ImmutableArray<LockingProcess>.Empty,
        ImmutableArray<LockingProcess>.Empty);

    /// <summary>
    /// True only when some process was stopped; protected or failed entries do not count.
    /// </summary>
    public bool ReleasedAnything => Stopped.Length > 0;
}
