/*
 * Pairs an update check's outcome with the release found, if any.
 */
namespace ZalsaNia.Core.Updates;

public sealed record UpdateCheckResult(
    UpdateAvailability Availability,
    ReleaseInfo? Latest);
