using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.History;

/// <summary>Outcome of a cleanup batch.</summary>
public sealed record HistoryCleanResult(int Count, long ReclaimedBytes);

/// <summary>Sends approved history artifacts to the recycle bin.</summary>
public sealed class HistoryCleaner
{
    private readonly IRecycleBin _recycleBin;

    public HistoryCleaner(IRecycleBin recycleBin) => _recycleBin = recycleBin;

    public async Task<HistoryCleanResult> CleanAsync(IReadOnlyList<HistoryItem> approved, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(approved);
        // An empty batch returns zero without calling the recycle bin.
        if (approved.Count == 0) return new HistoryCleanResult(0, 0);

        var paths = approved.Select(i => i.Path).ToList();
        var recycled = await _recycleBin.SendToRecycleBinAsync(paths, ct).ConfigureAwait(false);

        // Only items whose path the recycle bin reports back count toward the result, so a partial
        // failure lowers both the count and the reclaimed bytes. Paths match case-insensitively, as
        // Windows paths do.
        var done = approved.Where(i => recycled.Contains(i.Path, StringComparer.OrdinalIgnoreCase)).ToList();
        return new HistoryCleanResult(done.Count, done.Sum(i => i.SizeBytes));
    }
}
