namespace ZalsaNia.Core.Appx;

/// <summary>
/// What the per-user AppX uninstall actually produced, so the pipeline's verification pass reports the truth: a
/// removal only counts as <see cref="Removed"/> once the package is genuinely gone, never merely because the call returned.
/// </summary>
public enum AppxUninstallStatus
{
    /// <summary>The call succeeded and the package is gone from per-user inventory.</summary>
    Removed = 0,

    /// <summary>
    /// The call reported success but the package persisted for the current user — typically a provisioned or system
    /// package that a per-user uninstall cannot remove at all. The verification pass catches this rather than claiming success.
    /// </summary>
    StillPresent = 1,

    /// <summary>The call failed, for example a protected system app, a busy service, or a store outage.</summary>
    RemoveFailed = 2,
}

/// <summary>
/// The outcome of one per-user AppX removal attempt. This happens outside the filesystem pipeline, so it is
/// reported on its own.
/// </summary>
public enum AppxRemovalOutcome
{
    /// <summary>The package removal call completed.</summary>
    Completed = 0,

    /// <summary>The package could not be removed (rule, protection, or infrastructure).</summary>
    Failed = 1,

    /// <summary>The package was not installed for the current user, so nothing was removed.</summary>
    NotFound = 2,
}
