/*
 * Reads an embedded JSON blocklist once, in the constructor, into a case-insensitive map from
 * extension id to a known-bad risk. Lookup then answers from that map with no further I/O,
 * returning null for blank or unlisted ids. A missing resource or malformed JSON leaves the map
 * empty and the version "unknown".
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ZalsaNia.Core.BrowserExtensions;

/// <summary>
/// An <see cref="IExtensionRiskSource"/> backed by a small blocklist baked into the app as an embedded
/// resource. Fully offline — nothing is fetched at runtime.
/// </summary>
public sealed class BundledExtensionRiskSource : IExtensionRiskSource
{
    private const string ResourceName = "ZalsaNia.Core.BrowserExtensions.extension-blocklist.json";

    /// <summary>
    /// Accepts any property-name casing, trailing commas and comments in the resource.
    /// </summary>
    private static readonly JsonSerializerOptions Relaxed = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private readonly Dictionary<string, ExtensionRisk> _byId;

    public BundledExtensionRiskSource()
    {
        (Version, _byId) = Load();
    }

    public string Version { get; }

    public ExtensionRisk? Lookup(string extensionId)
        => !string.IsNullOrWhiteSpace(extensionId) ? _byId.GetValueOrDefault(extensionId) : null;

    // Tolerates a missing/corrupt resource: an empty blocklist just means nothing is known-bad, which is
    // the safe direction (it never invents danger).
    private static (string Version, Dictionary<string, ExtensionRisk> Map) Load()
    {
        // The ignore-case comparer makes "AbC" and "abc" one key, both when loading and in Lookup.
        var map = new Dictionary<string, ExtensionRisk>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var stream = typeof(BundledExtensionRiskSource).Assembly.GetManifestResourceStream(ResourceName);
            if (stream is null)
            {
                return ("unknown", map);
            }

            var doc = JsonSerializer.Deserialize<BlocklistDocument>(stream, Relaxed);
            if (doc?.Entries is null)
            {
                // With no entry list, the document's own version is still reported, but the map
                // stays empty.
                return (doc?.Version ?? "unknown", map);
            }

            foreach (var entry in doc.Entries)
            {
                if (string.IsNullOrWhiteSpace(entry.Id))
                {
                    continue;
                }

                // Ids are trimmed before storing, and a later duplicate id overwrites the earlier
                // one; a blank category or reason gets default text.
                map[entry.Id.Trim()] = new ExtensionRisk(
                    ExtensionRiskLevel.KnownBad,
                    string.IsNullOrWhiteSpace(entry.Category) ? "Blocklisted" : entry.Category!,
                    string.IsNullOrWhiteSpace(entry.Reason) ? "On the known-bad blocklist." : entry.Reason!);
            }

            return (string.IsNullOrWhiteSpace(doc.Version) ? "unknown" : doc.Version!, map);
        }
        catch (JsonException)
        {
            // Only JSON parse errors are caught here; other exceptions escape the constructor.
            return ("unknown", map);
        }
    }

    private sealed record BlocklistDocument(string? Version, IReadOnlyList<BlocklistEntry>? Entries);

    private sealed record BlocklistEntry(string? Id, string? Category, string? Reason);
}
