using System.Collections.Immutable;

namespace ZalsaNia.Core.Junk;

/// <summary>
/// One deletable child path inside a junk location — a file or a subdirectory. Found by
/// <see cref="JunkScanner"/>; shown to the user as a separate row per child (mirroring
/// BleachBit's listing of individual cache subfolders, e.g. Firefox's
/// <c>Cache</c> / <c>Cache2</c> / <c>cache_lock</c> / <c>shader-cache</c>).
/// </summary>
/// <param name="Name">Display name — the child file or subfolder name.</param>
/// <param name="Path">Full path to the child file or subfolder.</param>
/// <param name="IsDirectory">True if the child is a subfolder, false if it's a file.</param>
/// <param name="SizeBytes">Size in bytes. For a directory, this is the recursive total.</param>
public sealed record JunkChild(string Name, string Path, bool IsDirectory, long SizeBytes);

/// <summary>
/// A cleanable junk item — one sweepable location (a temp folder, a browser cache) — listed
/// with its <em>actual</em> contents as <c>Children</c>, sized/enumerated at scan time.
/// </summary>
/// <param name="Name">Location display name (e.g. "Google Chrome" — the browser/source).</param>
/// <param name="Category">Junk category (e.g. "Browser Cache", "Temp"). Grouping key.</param>
/// <param name="Path">Full path to the junk location (the folder being cleaned).</param>
/// <param name="SizeBytes">Total size of all children in bytes.</param>
/// <param name="Children">The actual files and subfolders inside the location, each its own row.</param>
public sealed record JunkItem(
	string Name,
	string Category,
	string Path,
	long SizeBytes,
	ImmutableArray<JunkChild> Children)
{
	/// <summary>When a whole location is in use and cannot be cleaned.</summary>
	public string? LockedReason { get; init; }
}
