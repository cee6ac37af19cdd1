namespace ZalsaNia.Core.Removal;

/// <summary>
/// How long the uninstall flow keeps the application on the truth screen, waiting for
/// Windows to confirm the application is actually gone.
/// Some uninstallers - Office c2r and Pro-Series among them - return exit
/// code 0 before the application has actually been removed, so the flow polls the
/// source of truth (the application's uninstall-registry entry) for a short while
/// rather than trusting the exit code. The cadence is fixed (not user-tunable);
/// <see cref="MaxRetries"/> bounds the poll and <see cref="RetryDelay"/> is the pause
/// between checks.
/// </summary>
/// <param name="MaxRetries">How many re-checks to perform before reporting still-detected (incomplete), not counting the
///  always-performed initial check. <c>6</c> x
///  <see cref="RetryDelay"/> = the ~10-second window in total.</param>
/// <param name="RetryDelay">Pause between checks - a short settle interval, not a fixed
///  wait: when the application is already gone the first re-check exits the loop
///  immediately, so a genuinely-finished run is never padded this out.</param>
public sealed record UninstallVerificationPolicy(int MaxRetries, TimeSpan RetryDelay)
{
    /// <summary>
    /// The fixed cadence for the uninstall truth screen's waiting-overlay phase
    /// (about 10 seconds total, first check
    /// immediate, then re-check at ~1.5-second intervals up to a bound).
    /// </summary>
    public static readonly UninstallVerificationPolicy Default = new(MaxRetries: 6, RetryDelay: TimeSpan.FromSeconds(1.5));
}

/// <summary>
/// The outcome of re-checking whether an application is still detected after its uninstaller
/// exited - the truth screen's "System check" card.
/// Carried on the uninstall result; <see cref="None"/> itself marks a run that skipped
/// verification entirely (dry run, or a plan with nothing selected to remove).
/// </summary>
/// <param name="Checks">How many detection re-checks actually ran (initial check plus any retries).</param>
/// <param name="Waited">Total elapsed across the verification phase (shown verbatim on the truth screen in
///  place of an invented percentage).</param>
/// <param name="ConfirmedAfterRetry">True when a re-check found the application already gone.</param>
public sealed record UninstallVerification(int Checks, TimeSpan Waited, bool ConfirmedAfterRetry)
{
    /// <summary>
    /// The card was never shown: a dry run, or a plan with nothing selected, skips the
    /// verification phase entirely rather than invent a result.
    /// </summary>
    public static readonly UninstallVerification None = new(0, TimeSpan.Zero, false);
}
