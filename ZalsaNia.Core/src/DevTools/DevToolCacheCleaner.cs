using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.DevTools;

/// <summary>
/// Removes approved dev-cache directories through the recycle bin, reclaiming
/// their size. Stateless: callers pass the approved selection here.
/// </summary>
public sealed class DevToolCacheCleaner
{
    private readonly IRecycleBin _recycleBin;

    public DevToolCacheCleaner(IRecycleBin recycleBin)
    {
        _recycleBin = recycleBin;
    }

    /// <summary>Send every approved cache to the in-app recycle folder (restorable) and report
    /// what was cleaned. An empty <paramref name="approved"/> returns a zeroed result without
    /// invoking the bin.</summary>
    public async Task<DevToolCleanResult> CleanAsync(
        IReadOnlyList<DevToolCache> approved, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(approved);

        // Short-circuits so the bin is never asked to recycle an empty list.
        if (approved.Count == 0)
            return new DevToolCleanResult(0, 0);

        // Count/sum only what came back.
        IReadOnlyList<string> recycled = await _recycleBin
            .SendToRecycleBinAsync(approved.Select(c => c.Path).ToList(), ct)
            .ConfigureAwait(false);

        // A path missing from the bin's returned list is treated as not cleaned, so a partial
        // failure reports only what moved. Paths match case-insensitively, as Windows paths do.
        var cleaned = approved.Where(c => recycled.Contains(c.Path, StringComparer.OrdinalIgnoreCase)).ToList();
        return new DevToolCleanResult(cleaned.Count, cleaned.Sum(c => c.SizeBytes));
    }
}
