using System.Collections.Immutable;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Mru;

/// <summary>
/// Scans Microsoft Office's per-user "recent files" (MRU) lists under
/// <c>HKCU\Software\Microsoft\Office\&lt;version&gt;\&lt;App&gt;\File MRU</c> and
/// <c>\Place MRU</c>. Every <c>Item N</c> value directly under such a key is an exact
/// candidate — Office writes one per recently used file with a stable, self-describing name
/// (<c>Item 1</c>, <c>Item 2</c>, …).
/// </summary>
/// <remarks>
/// Office versions <em>and</em> the application folders under each version come from
/// <see cref="OfficeMruScanOptions"/> rather than being hardcoded, because Office version
/// support changes. Office is optional — a machine that never installed it simply has no such
/// keys, so every enumeration legitimately yields nothing, never an error.
/// </remarks>
public sealed class OfficeMruScanner
{
	private const string OfficeRoot = @"Software\Microsoft\Office";
	private const string ClearReason = "Office recent-files (MRU) entry cleared via History cleaner.";

	private readonly IRegistryReader _registry;
	private readonly OfficeMruScanOptions _options;

	/// <summary>
	/// Initializes a new Office MRU scanner.
	/// </summary>
	public OfficeMruScanner(IRegistryReader registry, OfficeMruScanOptions options)
	{
		_registry = registry;
		_options = options;
	}

	/// <summary>Enumerates the recent-file and recent-folder items present on this machine.</summary>
	public IReadOnlyList<MruItem> Scan()
	{
		var items = new List<MruItem>();
		// Versions and apps come only from the options, so each configured pair is probed twice,
		// once for files and once for folders; a machine without Office gives back an empty list.
		foreach (var version in _options.Versions)
		{
			foreach (var app in _options.Apps)
			{
				AddIfPopulated(items, version, app, "File MRU", $"{app} — recent files");
				AddIfPopulated(items, version, app, "Place MRU", $"{app} — recent folders");
			}
		}
		return items;
	}

	/// <summary>
	/// Adds a <c>File MRU</c> / <c>Place MRU</c> key as one item if it carries at least one
	/// <c>Item N</c> entry. Empty keys are omitted outright, so clicking Clear on an already-empty
	/// MRU is a guaranteed no-op rather than a success that changed nothing.
	/// </summary>
	private void AddIfPopulated(List<MruItem> items, string version, string app, string listKey, string category)
	{
		// The path is relative to HKCU, so each version and app name must be a single key name
		// such as 16.0 and Word, giving Software\Microsoft\Office\16.0\Word\File MRU.
		var keyPath = $@"{OfficeRoot}\{version}\{app}\{listKey}";
		var removals = ImmutableArray.CreateBuilder<RegistryRemoval>();

		foreach (var entry in _registry.Enumerate(RegistryHive.CurrentUser, keyPath))
		{
			var name = entry.ValueName;
			// The prefix test ignores case, so "item 3" is accepted too. A null value name is
			// skipped, which keeps the default value of the key out.
			if (name is null || !name.StartsWith("Item ", StringComparison.OrdinalIgnoreCase)
				|| !string.Equals(entry.KeyPath, keyPath, StringComparison.OrdinalIgnoreCase))
			{
				// The key path must equal the list key exactly, ignoring case, because the
				// enumeration can also return values from subkeys, which are not items of this
				// list.
				continue; // skip non-item values and anything below the list key itself
			}

			// Exact: Office owns this MRU list and its "Item N" naming is a stable contract,
			// so every candidate here is a confident, self-contained removal.
			removals.Add(new RegistryRemoval(entry, Confidence.Exact, ClearReason));
		}

		// When the list has no Item values the key produces no row, so clearing can only target
		// lists that hold something.
		if (removals.Count > 0)
		{
			items.Add(new MruItem(category, keyPath, removals.ToImmutable()));
		}
	}
}

/// <summary>
/// Where the Office MRU scanner looks: the Office version keys and the application keys
/// under each version.
/// </summary>
/// <param name="Versions">
/// The Office version key names under <c>HKCU\Software\Microsoft\Office\</c> — <c>16.0</c>
/// for Office 2016/2019/2021 and Microsoft 365.
/// </param>
/// <param name="Apps">
/// The Office application key names under each version — e.g. <c>Excel</c>, <c>Word</c>,
/// <c>PowerPoint</c>, and the other members of the suite that write their own MRU lists.
/// </param>
public sealed record OfficeMruScanOptions(
	ImmutableArray<string> Versions,
	ImmutableArray<string> Apps);
