using System.Collections.Immutable;

namespace ZalsaNia.Core.Junk;

/// <summary>A candidate location for the junk scanner.</summary>
public sealed record JunkLocation(string Category, string Name, string Path, string? LockedReason = null);

/// <summary>Options for the junk scanner.</summary>
public sealed record JunkScanOptions(ImmutableArray<JunkLocation> Locations);
