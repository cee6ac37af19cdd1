/*
 * Turns a snapshot diff into a removal plan. Every added file-system entry, then every added
 * registry entry, becomes an action with Exact confidence and the same reason, keeping the diff's
 * order.
 */
using System.Collections.Immutable;
using ZalsaNia.Core.Snapshots;

namespace ZalsaNia.Core.Removal;

public static class RemovalPlanner
{
    private const string ExactReason = "Observed created during install (snapshot diff).";

    public static RemovalPlan FromDiff(string applicationId, SnapshotDiff diff)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationId);
        ArgumentNullException.ThrowIfNull(diff);

        var builder = ImmutableArray.CreateBuilder<RemovalAction>();

        foreach (var entry in diff.AddedFileSystemEntries)
            builder.Add(new FileRemoval(entry, Confidence.Exact, ExactReason));

        foreach (var entry in diff.AddedRegistryEntries)
            builder.Add(new RegistryRemoval(entry, Confidence.Exact, ExactReason));

        return new RemovalPlan(applicationId, builder.ToImmutable());
    }
}
