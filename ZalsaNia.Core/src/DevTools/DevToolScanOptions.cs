using System.Collections.Immutable;

namespace ZalsaNia.Core.DevTools;

/// <summary>The set of dev-cache locations to inspect this scan — fixed known paths,
/// injected so the scanner is deterministic and testable.</summary>
public sealed record DevToolScanOptions(
    ImmutableArray<DevToolCacheLocation> Locations);
