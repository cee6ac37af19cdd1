/*
 * Describes a published release: its version and its download location.
 */
namespace ZalsaNia.Core.Updates;

public sealed record ReleaseInfo(
    Version Version,
    string DownloadUrl);
