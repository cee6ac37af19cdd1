namespace ZalsaNia.Core.Workspaces;

/// <summary>
/// Supplies the root directories of recorded projects. Only the disk backs this so the aggregator stays pure and testable.
/// </summary>
public interface IProjectRootSource
{
    /// <summary>Every distinct recorded project root.</summary>
    IReadOnlyList<string> DiscoverRoots();
}
