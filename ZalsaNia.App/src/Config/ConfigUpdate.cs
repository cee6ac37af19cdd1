/*
 * Carries the update fields of a config document as init-only values; each string stays null and
 * Mandatory stays false unless the parsed JSON sets them.
 */
namespace ZalsaNia.App.Config;

/// <summary>Update channel descriptor. All values are empty by default.</summary>
public sealed record ConfigUpdate
{
    public string? LatestVersion { get; init; }
    public string? MinSupportedVersion { get; init; }
    public bool Mandatory { get; init; }
    public string? DownloadUrl { get; init; }
    public string? InstallerSha256 { get; init; }
#pragma warning disable CA1056
    public string? ReleaseNotesUrl { get; init; }
#pragma warning restore CA1056
}
