using System.Collections.Immutable;

namespace ZalsaNia.Core.Mru;

/// <summary>
/// Which recent-list locations a scan covers; injectable so tests can supply their own
/// locations — matching is deliberately specific, never invented for all of Windows.
/// </summary>
public sealed record MruScanOptions(ImmutableArray<MruLocation> Locations);
