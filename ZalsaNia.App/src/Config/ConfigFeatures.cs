namespace ZalsaNia.App.Config;

/// <summary>Kill switches. Each defaults to enabled.</summary>
public sealed record ConfigFeatures
{
    /// <summary>
    /// A feature is switched off only by an explicit false in the config.
    /// </summary>
    public bool SafeSurfing { get; init; } = true;
    public bool OutsideUninstallWatcher { get; init; } = true;
    public bool HunterMode { get; init; } = true;
}
