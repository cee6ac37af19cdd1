namespace ZalsaNia.Core.Updates;

/// <summary>
/// Abstracts where a release is published from, so the latest release can be found on demand without any platform dependency in Core.
/// </summary>
public interface IReleaseSource
{
    /// <summary>Finds the latest published release, or null when none can be determined.</summary>
    Task<ReleaseInfo?> GetLatestAsync(CancellationToken ct = default);
}

/// <summary><see cref="UpdateAvailable"/> means a newer build exists; <see cref="UpToDate"/> means this is it; <see cref="Unknown"/> means nothing conclusive could be determined.</summary>
public enum UpdateAvailability
{
    /// <summary>
    /// Explicit values pin each member's number independent of declaration order. Unknown must not
    /// be shown as up to date.
    /// </summary>
    UpToDate = 0,
    UpdateAvailable = 1,
    Unknown = 2,
}
