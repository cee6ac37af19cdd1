namespace ZalsaNia.App.Config;

/// <summary>
/// A signed config document. Built with object initializers and `with` expressions;
/// immutable after creation. <see cref="Revision"/> monotonically increases so a
/// client can tell whether a newly fetched config is newer than its cached copy.
/// </summary>
public sealed record AppConfig
{
    /// <summary>Schema version this build understands; unknown versions are rejected.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Monotonic revision number; higher wins over cached/embedded.</summary>
    public long Revision { get; init; }

    /// <summary>When the config was published, for diagnostics.</summary>
    public DateTimeOffset? GeneratedAt { get; init; }

    /// <summary>Minimum app version this config applies to (e.g. "1.2.19").</summary>
    public string? MinAppVersion { get; init; }

    /// <summary>
    /// These sections default to new instances, so a document that omits them still has every
    /// feature enabled and empty update and link values.
    /// </summary>
    public ConfigFeatures Features { get; init; } = new();
    public ConfigUpdate Update { get; init; } = new();
    public ConfigLinks Links { get; init; } = new();
}
