using System.Collections.Immutable;

namespace ZalsaNia.Core.BrowserExtensions;

/// <summary>
/// An installed browser extension (Chrome/Edge/Brave/Firefox) discovered on disk.
/// </summary>
public sealed record BrowserExtension(
    string Name,
    string Id,
    string Browser,
    string Profile,
    string Version,
    RemovalAction RemoveAction)
{
    /// <summary>The host patterns the extension requests access to; empty by default.</summary>
    public ImmutableArray<string> HostPermissions { get; init; } = ImmutableArray<string>.Empty;
}
