using System.Collections.Immutable;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Junk;

/// <summary>
/// A child path the cleaner could not recycle, together with the human‑readable reason.
/// </summary>
/// <param name="Path">The full path that was skipped.</param>
/// <param name="SizeBytes">The size in bytes that would have been reclaimed.</param>
/// <param name="Reason">Why the item was not recycled (file in use, permission denied…).</param>
public sealed record JunkSkippedItem(string Path, long SizeBytes, string Reason);

/// <summary>
/// Outcome of <see cref="JunkCleaner.CleanAsync"/>.
/// </summary>
/// <param name="Count">Number of child paths actually recycled.</param>
/// <param name="ReclaimedBytes">Total bytes that were sent to the Recycle Bin.</param>
/// <param name="Skipped">
/// Child paths that could not be recycled (for example, files locked by an open process or
/// for which the user declined a delete permission request). An empty array indicates that
/// every approved path was processed successfully.
/// </param>
public sealed record JunkCleanResult(int Count, long ReclaimedBytes, ImmutableArray<JunkSkippedItem> Skipped)
{
	/// <summary>Creates a result without any skipped items.</summary>
	public JunkCleanResult(int count, long reclaimedBytes)
		: this(count, reclaimedBytes, ImmutableArray<JunkSkippedItem>.Empty) { }
}

/// <summary>
/// Deletes junk that the user has approved, through the Recycle Bin — consistent with the
/// Software and Startup cleaners, never a permanent delete.
/// </summary>
/// <remarks>
/// Takes <em>only</em> the user-approved subset of items. Unchecked rows never reach
/// this code, so "nothing is removed without explicit opt-in" holds structurally.
/// </remarks>
public sealed class JunkCleaner
{
	private const string GenericReason = "In use or locked";

	private readonly IRecycleBin _recycleBin;

	/// <summary>
	/// Initializes a new instance.
	/// </summary>
	/// <param name="recycleBin">Recycle Bin abstraction (the platform‑aware one on Windows).</param>
	public JunkCleaner(IRecycleBin recycleBin) => _recycleBin = recycleBin;

	/// <summary>
	/// Recycles the children of the user‑approved junk items. Only the paths listed as
	/// children of the approved items are sent to the Recycle Bin.
	/// </summary>
	public async Task<JunkCleanResult> CleanAsync(IReadOnlyList<JunkItem> approved, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(approved);

		// Compose a set of child paths approved by the user. The key comes from the path
		// string itself — never from Name — so two distinct children that happen to share a
		// display name (a file and a subfolder both called "Cache") can't map to each other.
		var sizeByPath = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
		// The reason reported for a skipped path is its item's LockedReason, or a generic
		// reason when the item has none.
		var reasonByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		// A path listed under more than one approved item is kept once, and the last item wins for
		// both its size and its reason. The OrdinalIgnoreCase comparer follows Windows paths, so
		// C:\Temp\a and c:\temp\A count as one path.
		foreach (var item in approved)
		{
			foreach (var child in item.Children)
			{
				sizeByPath[child.Path] = child.SizeBytes;
				// The reason is stored whenever a path is added, so the indexer on reasonByPath in
				// the skipped query always finds a key.
				reasonByPath[child.Path] = string.IsNullOrWhiteSpace(item.LockedReason)
					? GenericReason
					: item.LockedReason;
			}
		}

		// With no children there is nothing to recycle, so the Recycle Bin is never called with an
		// empty batch.
		if (sizeByPath.Count == 0)
			return new JunkCleanResult(0, 0);

		// The Recycle Bin returns the paths that were actually deleted. Compute the skipped
		// delta as requested − actual, so callers know exactly which paths could not be removed
		// (and why) rather than silently dropping them.
		var recycled = await _recycleBin.SendToRecycleBinAsync(sizeByPath.Keys.ToArray(), ct).ConfigureAwait(false);

		// Use a HashSet for O(1) membership lookups — callers may pass hundreds of paths.
		var recycledSet = recycled.ToHashSet(StringComparer.OrdinalIgnoreCase);

		// Sum only the sizes of paths that were actually deleted.
		var reclaimed = recycled.Sum(p => sizeByPath.TryGetValue(p, out var s) ? s : 0);

		// A skipped row keeps the scan-time size of its path, so the reclaimed bytes plus the
		// skipped sizes add up to the full approved total.
		var skipped = sizeByPath
			.Where(kv => !recycledSet.Contains(kv.Key))
			.Select(kv => new JunkSkippedItem(kv.Key, kv.Value, reasonByPath[kv.Key]))
			.ToImmutableArray();

		return new JunkCleanResult(recycled.Count, reclaimed, skipped);
	}
}
