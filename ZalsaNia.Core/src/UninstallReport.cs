using System.Collections.Immutable;

namespace ZalsaNia.Core;

/// <summary>
/// What a removal did. On success Removed lists every quarantined action; on failure it lists only the
/// actions whose rollback failed too, and FailureReason says why.
/// </summary>
public sealed record UninstallReport(
    string ApplicationId,
    bool Succeeded,
    ImmutableArray<RemovalAction> Removed,
    ImmutableArray<RemovalAction> Skipped,
    string? FailureReason,
    DateTimeOffset RanAt)
{
    /// <summary>The removed actions whose quarantine completes only at the next restart.</summary>
    public ImmutableArray<RemovalAction> PendingReboot { get; init; } = [];
}
