using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Applications;

namespace ZalsaNia.Core.Removal;

/// <summary>
/// Runs a complete, native-driven uninstall — restore point, then the program's
/// own removal tool — and reports on what is left over afterwards.
/// </summary>
/// <param name="restorePoints">The restore-point step.</param>
/// <param name="nativeUninstaller">Launches and waits for the uninstall wizard.</param>
/// <param name="inventory">Re-queried to scan leftovers against current data.</param>
/// <param name="leftoverScanner">The leftover scanner.</param>
/// <param name="sharedGuard">The shared-component guard.</param>
/// <param name="clock">Time source.</param>
/// <param name="delay">Time source for the verification retries.</param>
/// <param name="verificationPolicy">How patiently a finished uninstaller is verified. <c>null</c> means <see cref="UninstallVerificationPolicy.Default"/>.</param>
/// <remarks>
/// <para>
/// This is the path a non-expert actually wants: a restore point first, then
/// the application's own uninstaller — the thing its publisher has tested
/// against its own data — with ZalsaNia only mopping up what that left behind.
/// It deliberately does not hand-write a removal plan as the primary mechanism:
/// an uninstaller knows things about a program's own on-disk layout that no
/// amount of filesystem scanning here can reproduce.
/// </para>
/// <para>
/// <b>Removal is verified, not asserted.</b> A finished native uninstaller only
/// means its wizard exited — not that the program is gone. Some uninstallers
/// exit and keep removing the program afterwards; others refuse without saying
/// so. The inventory is searched again after the process exits and retried on
/// <paramref name="verificationPolicy"/>'s schedule, so
/// <see cref="UninstallFlowStatus.Removed"/> is a statement about the machine
/// rather than about an exit code — and a program that outlives its own
/// uninstaller for a moment is still reported as removed rather than failed.
/// See <see cref="UninstallFlowStatus.StillPresent"/> for what a run that
/// remains after that schedule means.
/// </para>
/// </remarks>
public sealed class UninstallCoordinator
{
    private readonly IRestorePointService _restorePoints;
    private readonly INativeUninstaller _nativeUninstaller;
    private readonly ApplicationInventory _inventory;
    private readonly LeftoverScanner _leftoverScanner;
    private readonly SharedComponentGuard _sharedGuard;
    private readonly IClock _clock;
    private readonly IDelay _delay;
    private readonly UninstallVerificationPolicy _policy;

    /// <summary>Builds the coordinator.</summary>
    /// <param name="restorePoints">The restore-point step.</param>
    /// <param name="nativeUninstaller">The native uninstaller wrapper.</param>
    /// <param name="inventory">The application inventory.</param>
    /// <param name="leftoverScanner">The leftover scanner.</param>
    /// <param name="sharedGuard">The shared-component guard.</param>
    /// <param name="clock">Time source.</param>
    /// <param name="delay">Time source.</param>
    /// <param name="verificationPolicy">Retry schedule for post-uninstall verification. Optional; defaults to <see cref="UninstallVerificationPolicy.Default"/>.</param>
    public UninstallCoordinator(
        IRestorePointService restorePoints,
        INativeUninstaller nativeUninstaller,
        ApplicationInventory inventory,
        LeftoverScanner leftoverScanner,
        SharedComponentGuard sharedGuard,
        IClock clock,
        IDelay delay,
        UninstallVerificationPolicy? verificationPolicy = null)
    {
        _restorePoints = restorePoints;
        _nativeUninstaller = nativeUninstaller;
        _inventory = inventory;
        _leftoverScanner = leftoverScanner;
        _sharedGuard = sharedGuard;
        _clock = clock;
        _delay = delay;
        _policy = verificationPolicy ?? UninstallVerificationPolicy.Default;
    }

    /// <summary>
    /// Runs the flow for one application.
    /// </summary>
    /// <param name="application">The inventory entry to uninstall.</param>
    /// <param name="ct">Cancellation token, also used to cancel the uninstaller itself.</param>
    /// <returns>A result describing every step, including partial failures.</returns>
    public async Task<UninstallFlowResult> RunAsync(
        InstalledApplication application,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(application);

        // Taken before the restore point, so RanAt records the flow's start rather than when the
        // uninstaller finished.
        var ranAt = _clock.UtcNow;

        // The restore point is awaited before the uninstaller starts; its result is carried into
        // the flow result rather than stopping the run.
        var restorePoint = await _restorePoints
            .CreateAsync($"ZalsaNia: before uninstalling {application.DisplayName}", ct)
            .ConfigureAwait(false);

        // The removalConfirmed callback reuses the same inventory check, letting the native wrapper
        // ask whether the program is gone while it waits.
        var native = await _nativeUninstaller
            .RunAsync(application, preferQuiet: true, removalConfirmed: () => !IsStillInstalled(application), ct)
            .ConfigureAwait(false);

        var verification = UninstallVerification.None;

        // Removed is only ever reached by verifying it — a clean exit code
        // alone never gets there.
        UninstallFlowStatus status;
        switch (native.Outcome)
        {
            case NativeUninstallOutcome.Completed:
                (status, verification) = await VerifyRemovedAsync(application, ct).ConfigureAwait(false);
                break;
            case NativeUninstallOutcome.NoUninstaller:
                status = UninstallFlowStatus.NoUninstaller;
                break;
            case NativeUninstallOutcome.LaunchFailed:
                status = UninstallFlowStatus.UninstallerFailed;
                break;
            case NativeUninstallOutcome.TimedOut:
                status = UninstallFlowStatus.TimedOut;
                break;
            case NativeUninstallOutcome.Cancelled:
                status = UninstallFlowStatus.Cancelled;
                break;
            case NativeUninstallOutcome.RebootRequired:
                status = UninstallFlowStatus.RebootRequired;
                break;
            // Any outcome not listed counts as a failure, so a new native outcome can never be
            // reported as a removal.
            default:
                status = UninstallFlowStatus.UninstallerFailed;
                break;
        }

        // Leftovers are scanned only after a verified removal; scanning while the program remains
        // would list its live files as leftovers.
        var plan = status == UninstallFlowStatus.Removed
            ? _sharedGuard.Apply(_leftoverScanner.Scan(application))
            : new RemovalPlan(application.Id, []);

        return new UninstallFlowResult(
            application.Id,
            status,
            restorePoint,
            native,
            plan,
            ranAt)
        {
            Verification = verification,
        };
    }

    private async Task<(UninstallFlowStatus Status, UninstallVerification Verification)>
        VerifyRemovedAsync(InstalledApplication application, CancellationToken ct)
    {
        // Waited is summed from the policy's delay rather than read from the clock, so it reports
        // scheduled waiting and excludes check time.
        var waited = TimeSpan.Zero;
        var attempt = 0;

        while (true)
        {
            // Checked before any wait, so an already-gone program is confirmed on the first
            // attempt with nothing waited.
            if (!IsStillInstalled(application))
            {
                // With MaxRetries 3 and RetryDelay 2s, success on the third check reports 3
                // attempts, 4s waited and still-removing true.
                return (UninstallFlowStatus.Removed,
                    new UninstallVerification(attempt + 1, waited, attempt > 0));
            }

            // At most MaxRetries + 1 checks are made; a MaxRetries of 0 means one check and no
            // waiting.
            if (attempt >= _policy.MaxRetries)
            {
                return (UninstallFlowStatus.StillPresent,
                    new UninstallVerification(attempt + 1, waited, ConfirmedAfterRetry: false));
            }

            // A cancelled delay throws out of the flow here, rather than returning a Cancelled
            // status.
            await _delay.WaitAsync(_policy.RetryDelay, ct).ConfigureAwait(false);
            waited += _policy.RetryDelay;
            attempt++;
        }
    }

    private bool IsStillInstalled(InstalledApplication application)
    {
        return _inventory.Enumerate()
            .Any(a => string.Equals(a.Id, application.Id, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>What happened during one <see cref="UninstallCoordinator.RunAsync"/>.</summary>
/// <param name="ApplicationId">The installation ID the flow ran against.</param>
/// <param name="Status">The overall outcome.</param>
/// <param name="RestorePoint">The restore-point step's result.</param>
/// <param name="NativeResult">What the native uninstaller reported.</param>
/// <param name="Leftovers">The leftover scan, already passed through the shared-component guard.</param>
/// <param name="RanAt">When the flow started.</param>
public sealed record UninstallFlowResult(
    string ApplicationId,
    UninstallFlowStatus Status,
    RestorePointResult RestorePoint,
    NativeUninstallResult NativeResult,
    RemovalPlan Leftovers,
    DateTimeOffset RanAt)
{
    /// <summary><see langword="true"/> only for <see cref="UninstallFlowStatus.Removed"/>.</summary>
    public bool Succeeded => Status == UninstallFlowStatus.Removed;

    /// <summary>
    /// How the removal was established — which attempt found the program gone,
    /// and whether it had to wait. <see cref="UninstallVerification.None"/> for
    /// every outcome other than a completed uninstall.
    /// </summary>
    public UninstallVerification Verification { get; init; } = UninstallVerification.None;
}
