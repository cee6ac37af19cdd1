using System.Collections.Immutable;
using ZalsaNia.Core.BrowserExtensions;

namespace ZalsaNia.Core.History;

/// <summary>Options for the browsing-history scanner.</summary>
public sealed record HistoryScanOptions(
    ImmutableArray<ChromiumProfileRoot> ChromiumRoots,
    ImmutableArray<FirefoxProfileRoot> FirefoxRoots);
