using System.Collections.Immutable;

namespace ZalsaNia.Core;

public sealed record RemovalPlan(string ApplicationId, ImmutableArray<RemovalAction> Actions)
{
    /// <summary>
    /// The three views split Actions by confidence: Exact and High run automatically, Low needs review
    /// and Shared is protected.
    /// </summary>
    public IEnumerable<RemovalAction> AutoRemovable => Actions.Where(a => a.IsAutoRemovable);
    public IEnumerable<RemovalAction> NeedsReview => Actions.Where(a => a.Confidence == Confidence.Low);
    public IEnumerable<RemovalAction> Protected => Actions.Where(a => a.Confidence == Confidence.Shared);
}
