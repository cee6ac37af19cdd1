using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// Runs a registered uninstall command directly rather than through a shell.
///
/// <para>The command string carries its own quoting and arguments; routing it through
/// <c>cmd.exe</c> would re-apply metacharacter rules on top and could mangle or redirect it.</para>
/// </summary>
public sealed class WindowsNativeUninstaller : INativeUninstaller
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Long enough for a vendor service or a deferred second stage to finish releasing the
    /// application's files once its removal has been confirmed.
    /// </summary>
    private static readonly TimeSpan DefaultSettleAfterRemoval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How often the removal is checked once the launched uninstaller has exited while other
    /// processes of its family keep running.
    /// </summary>
    private static readonly TimeSpan DefaultConfirmInterval = TimeSpan.FromSeconds(2);

    /// <summary>3010 (reboot needed) and 1641 (reboot started): the removal succeeded.</summary>
    private const int ErrorSuccessRebootRequired = 3010;
    private const int ErrorSuccessRebootInitiated = 1641;

    private readonly TimeSpan _timeout;
    private readonly TimeSpan _settleAfterRemoval;
    private readonly TimeSpan _confirmInterval;

    /// <param name="timeout">Upper bound on the whole process family. Defaults to ten minutes.</param>
    public WindowsNativeUninstaller(TimeSpan? timeout = null)
        : this(timeout, settleAfterRemoval: null, confirmInterval: null)
    {
    }

    // The settle window and confirm cadence are fixed at their values in production and only
    // tunable here, so a test can observe the deferral logic without waiting half a minute.
    internal WindowsNativeUninstaller(TimeSpan? timeout, TimeSpan? settleAfterRemoval, TimeSpan? confirmInterval)
    {
        _timeout = timeout ?? DefaultTimeout;
        _settleAfterRemoval = settleAfterRemoval ?? DefaultSettleAfterRemoval;
        _confirmInterval = confirmInterval ?? DefaultConfirmInterval;
    }

    public async Task<NativeUninstallResult> RunAsync(
        InstalledApplication application,
        bool preferQuiet = true,
        Func<bool>? removalConfirmed = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(application);

        var raw = preferQuiet
            ? application.QuietUninstallString ?? application.UninstallString
            : application.UninstallString ?? application.QuietUninstallString;

        var command = UninstallCommand.Parse(raw is null ? null : Environment.ExpandEnvironmentVariables(raw), File.Exists);
        if (command is null)
            return new NativeUninstallResult(NativeUninstallOutcome.NoUninstaller, null, null);

        ProcessTree tree;
        try
        {
            tree = ProcessTree.Start(command.Executable, command.Arguments);
        }
        catch (Win32Exception)
        {
            // Only a start failure becomes LaunchFailed. Any other exception from the start is passed on
            // to the caller.
            return new NativeUninstallResult(NativeUninstallOutcome.LaunchFailed, null, raw);
        }

        using (tree)
        {
            var clock = Stopwatch.StartNew();
            TimeSpan? lastConfirmCheck = null;
            TimeSpan? confirmedAt = null;

            while (true)
            {
                // The tree counts as finished only when every process in the family has exited,
                // not just the launched root.
                if (!tree.AnyRunning)
                    return Finished(tree, raw);

                // The helper can close while the main program that owns the install keeps working;
                // only its detection going away may end the wait early, after a settling period.
                if (tree.RootExited && removalConfirmed is not null)
                {
                    var clockNow = clock.Elapsed;
                    // The check runs at most once per confirm interval and stops after the first
                    // confirmation. The settle window is then measured from that moment, for
                    // example confirmed at 4 s gives a return at 34 s or later.
                    if (confirmedAt is null &&
                        (lastConfirmCheck is null || clockNow - lastConfirmCheck >= _confirmInterval))
                    {
                        lastConfirmCheck = clockNow;
                        if (IsConfirmed(removalConfirmed))
                            confirmedAt = clockNow;
                    }

                    if (confirmedAt is { } confirmed && clockNow - confirmed >= _settleAfterRemoval)
                        return Finished(tree, raw);
                }

                // The timeout applies to the whole family and is checked after the confirm path. A
                // settle window that would end after the timeout ends as TimedOut.
                if (clock.Elapsed >= _timeout)
                    return new NativeUninstallResult(NativeUninstallOutcome.TimedOut, null, raw);

                try
                {
                    await Task.Delay(PollInterval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancelling stops the wait only. The uninstall processes that were started
                    // are not ended here.
                    return new NativeUninstallResult(NativeUninstallOutcome.Cancelled, null, raw);
                }
            }
        }
    }

    private static NativeUninstallResult Finished(ProcessTree tree, string? raw)
    {
        var exitCode = tree.RootExitCode;
        // The two reboot codes mean the removal succeeded but needs a restart. Any other code, 0
        // included, is reported as Completed together with the code; the caller verifies the removal.
        var rebootRequired = exitCode is ErrorSuccessRebootInitiated or ErrorSuccessRebootRequired;
        return new NativeUninstallResult(rebootRequired ? NativeUninstallOutcome.RebootRequired : NativeUninstallOutcome.Completed, exitCode, raw);
    }

    /// <summary>
    /// A reader that throws is stale, not an answer, and is treated as "not yet confirmed".
    /// </summary>
    private static bool IsConfirmed(Func<bool>? removalConfirmed)
    {
        try
        {
            return removalConfirmed!();
        }
        catch (Exception)
        {
            // An unreadable view here must not abort the wait.
            return false;
        }
    }
}
