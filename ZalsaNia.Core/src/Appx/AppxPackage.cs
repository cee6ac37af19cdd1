namespace ZalsaNia.Core.Appx;

/// <summary>
/// A store/sideloaded UWP package as Windows reports it (per-user
/// <c>Get-AppxPackage</c>). Distinct from the MSI-backed
/// <see cref="ZalsaNia.Core.InstalledApplication"/> inventory:
/// these have no uninstall-string and are removed through AppX APIs.
/// </summary>
public sealed record AppxPackage(
    string FullName,
    string FamilyName,
    string DisplayName,
    string? Publisher,
    string Version,
    bool IsRemovable)
{
    /// <summary>
    /// Optional and set only through the initializer, so a package built without it has a null logo
    /// path.
    /// </summary>
    public string? LogoPath { get; init; }
}
