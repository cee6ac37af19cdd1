namespace ZalsaNia.Core.DevTools;

/// <summary>One known dev-cache directory the scanner checks (e.g. npm's cache).</summary>
public sealed record DevToolCacheLocation(
    string Category,
    string Tool,
    string Description,
    string Path);
