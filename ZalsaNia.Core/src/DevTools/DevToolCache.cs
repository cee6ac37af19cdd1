namespace ZalsaNia.Core.DevTools;

/// <summary>One existing developer cache/artifact directory the scanner found.</summary>
public sealed record DevToolCache(
    string Category,
    string Tool,
    string Description,
    string Path,
    long SizeBytes);
