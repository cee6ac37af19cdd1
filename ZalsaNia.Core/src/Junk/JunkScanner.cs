using System.Collections.Immutable;
using System.Linq;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Junk;

/// <summary>
/// Finds user‑scope junk locations by <b>module mechanism</b>: it enumerates the
/// configured locations' direct children — the actual files and subfolders inside each
/// location — sized so the UI can list and total them. It is not a generic recursive sweeper;
/// the unit of identity is each location's known child layout. A location's configured
/// locked reason is carried onto its item.
/// </summary>
public sealed class JunkScanner
{
	private readonly IFileSystemReader _fileSystem;
	private readonly JunkScanOptions _options;

	/// <summary>Initializes a new instance.</summary>
	/// <param name="fileSystem">File‑system abstraction over real storage.</param>
	/// <param name="options">Module‑owned configuration of junk locations.</param>
	public JunkScanner(IFileSystemReader fileSystem, JunkScanOptions options)
	{
		_fileSystem = fileSystem;
		_options = options;
	}

	/// <summary>
	/// Enumerates the junk present on this machine: one <see cref="JunkItem"/> per configured
	/// location that exists and has at least one child, listed with those children.
	/// </summary>
	public IReadOnlyList<JunkItem> Scan()
	{
		var items = new List<JunkItem>();

		// Locations with a blank path are dropped before enumeration, so they never reach the file
		// system.
		foreach (var location in _options.Locations.Where(l => !string.IsNullOrWhiteSpace(l.Path)))
		{
			// Only direct children are listed; each one becomes its own row and its own unit to
			// recycle.
			var children = _fileSystem.EnumerateChildren(location.Path)
				.Select(c => new JunkChild(
					NameOf(c.FullPath),
					c.FullPath,
					c.IsDirectory,
					// A subfolder's real footprint is its whole tree, not the directory
					// entry's own (tiny) size — sum it recursively so the listed size
					// matches what's actually freed.
					c.IsDirectory ? DirectorySize(c.FullPath) : c.SizeBytes))
				.ToImmutableArray();

			// A location that is missing or empty yields no item, so every JunkItem has at least
			// one child.
			if (children.Length == 0) continue;

			// The item size is the sum of the child sizes: children of 10 and 30 bytes give 40.
			items.Add(new JunkItem(
				location.Name,
				location.Category,
				location.Path,
				children.Sum(c => c.SizeBytes),
				children)
			{
				LockedReason = location.LockedReason,
			});
		}

		return items;
	}

	/// <summary>Recursive total size, in bytes, of every file under <paramref name="path"/>.</summary>
	private long DirectorySize(string path) =>
		_fileSystem.Enumerate(path).Where(e => !e.IsDirectory).Sum(e => e.SizeBytes);

	/// <summary>
	/// Display name for a child path: the final file or folder name. Trailing separators are
	/// trimmed first so a root/drive path still yields a usable label rather than empty.
	/// </summary>
	private static string NameOf(string path)
	{
		// Without the trim, GetFileName of "C:\Temp\" returns an empty string; with it the name is
		// "Temp". A bare root such as "C:\" still gives an empty name, so the full path is used
		// instead.
		var name = System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
		return string.IsNullOrEmpty(name) ? path : name;
	}
}
