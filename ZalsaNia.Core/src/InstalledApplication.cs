namespace ZalsaNia.Core;

/// <summary>
/// A program listed under an Uninstall key. Id is the key's name, which stays the same across updates.
/// </summary>
public sealed record InstalledApplication(
    string Id,
    string DisplayName,
    string? Publisher,
    string? DisplayVersion,
    string? InstallLocation,
    string? UninstallString,
    string? QuietUninstallString,
    long? EstimatedSizeBytes,
    DateOnly? InstallDate)
{
    /// <summary>The DisplayIcon value as written, an icon file with an optional ",index".</summary>
    public string? DisplayIcon { get; init; }
}
