using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Workspaces;

/// <summary>
/// Removes approved artifact folders through the recycle bin, reclaiming their size. Stateless: callers
/// pass the approved selection here.
/// </summary>
public sealed class ProjectArtifactCleaner
{
    private readonly IRecycleBin _recycleBin;

    public ProjectArtifactCleaner(IRecycleBin recycleBin)
    {
        _recycleBin = recycleBin;
    }

    /// <summary>Sends every approved artifact to the Recycle Bin and reports what was actually sent.</summary>
    public async Task<ProjectArtifactCleanResult> CleanAsync(
        IReadOnlyList<ProjectArtifact> approved, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(approved);

        if (approved.Count == 0)
            return new ProjectArtifactCleanResult(0, 0);

        IReadOnlyList<string> recycled = await _recycleBin
            .SendToRecycleBinAsync(approved.Select(a => a.Path).ToList(), ct)
            .ConfigureAwait(false);

        // A path the bin did not return was not moved; Windows paths match case-insensitively.
        var sent = new HashSet<string>(recycled, StringComparer.OrdinalIgnoreCase);
        var cleaned = approved.Where(a => sent.Contains(a.Path)).ToList();
        return new ProjectArtifactCleanResult(cleaned.Count, cleaned.Sum(a => a.SizeBytes));
    }
}
