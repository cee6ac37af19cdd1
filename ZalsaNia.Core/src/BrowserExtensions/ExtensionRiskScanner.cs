using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalsaNia.Core.BrowserExtensions;

/// <summary>
/// Ranks a browser's installed extensions by harm and returns the ones worth acting on. Pure logic: it
/// composes an <see cref="IExtensionRiskSource"/> with a browser's installed list, has no I/O of its own,
/// and takes its allow-list through <see cref="ExtensionRiskOptions"/> rather than hardcoding it.
/// </summary>
public sealed class ExtensionRiskScanner
{
    private const string SuspiciousReason =
        "Can read and change your data on all sites, and is not a recognised extension — review before keeping.";

    private static readonly HashSet<string> AllSitePatterns = new(StringComparer.OrdinalIgnoreCase)
    {
        "<all_urls>", "*://*/*", "http://*/*", "https://*/*", "https://*/", "http://*/", "*://*", "<all_sites>"
    };

    private readonly IExtensionRiskSource _risk;
    private readonly BrowserExtensionScanner _scanner;
    private readonly ExtensionRiskOptions _options;

    public ExtensionRiskScanner(BrowserExtensionScanner scanner, IExtensionRiskSource risk, ExtensionRiskOptions options)
    {
        _scanner = scanner;
        _risk = risk;
        _options = options;
    }

    /// <summary>
    /// Installed extensions that are known-bad, or can access all sites and aren't recognised, in scan order.
    /// </summary>
    public IReadOnlyList<RiskyExtension> Scan()
    {
        // A default ImmutableArray would throw when enumerated, so it is treated like an empty
        // allow-list.
        var recognisedIds = _options.RecognisedExtensionIds.IsDefaultOrEmpty
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(_options.RecognisedExtensionIds, StringComparer.OrdinalIgnoreCase);

        var result = new List<RiskyExtension>();
        foreach (var ext in _scanner.ScanInstalled())
        {
            var hit = string.IsNullOrEmpty(ext.Id) ? null : _risk.Lookup(ext.Id);
            // A known-bad hit wins and skips the allow-list check, so a recognised id on the
            // blocklist is still reported.
            if (hit is not null && hit.Level == ExtensionRiskLevel.KnownBad)
            {
                result.Add(new RiskyExtension(ext, ExtensionRiskLevel.KnownBad, hit.Reason));
                continue;
            }

            // A null or empty id is never in the recognised set, so such an extension can still be
            // flagged if it has all-site access.
            if (!recognisedIds.Contains(ext.Id) && HasAllSiteAccess(ext))
            {
                result.Add(new RiskyExtension(ext, ExtensionRiskLevel.Suspicious, SuspiciousReason));
            }
        }

        return result;
    }

    private static bool HasAllSiteAccess(BrowserExtension extension)
    {
        // A default array would throw on Any, so no permissions means no all-site access.
        if (extension.HostPermissions.IsDefaultOrEmpty)
        {
            return false;
        }

        return extension.HostPermissions.Any(AllSitePatterns.Contains);
    }
}
