/*
 * Drives the uninstall dialogs for single, forced and batch removals: confirmations, the leftover
 * review that returns the approved actions, the removal breakdown, and outcome reporting. Each
 * method shows a modal window and returns an already-completed Task, so callers wait on the UI
 * thread until the user answers. Outcomes that quarantined items open a result ring, with any
 * pending-reboot note appended. Other outcomes become text built by the Describe overloads. The
 * lock inspector is queried only when a failure reason names a locked file, so the message can
 * list the processes holding it.
 */
using System.Text;
using System.Windows;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Removal;

namespace ZalsaNia.App;

/// <summary>
/// Concrete <see cref="IUninstallDialogs"/>: confirmations, the leftover-review and removal-review windows, and
/// result messages. All via <see cref="MessageDialog"/> / <see cref="LeftoverReviewWindow"/> /
/// <see cref="RemovalBreakdownWindow"/>.
/// </summary>
internal sealed class MessageBoxUninstallDialogs : IUninstallDialogs
{
    /// <summary>
    /// Used only through LockersFor, after a locked-file failure reason yields a path.
    /// </summary>
    private readonly IFileLockInspector _lockInspector;
    /// <summary>
    /// Passed to the leftover review, and read for AutoCloseLockedPrograms when locked-file
    /// guidance is built.
    /// </summary>
    private readonly IAppSettings _settings;

    /// <summary>
    /// Footer note for the normal and batch confirmations, which promise a restore point first.
    /// </summary>
    private const string SafeNote =
        "A System Restore point is created first. Everything ZalsaNia removes goes to Quarantine — " +
        "nothing is permanently deleted, and you can reverse all of this.";

    /// <summary>
    /// Footer note for the forced confirmations, which state that no restore point is taken.
    /// </summary>
    private const string ForceSafeNote =
        "Everything ZalsaNia removes goes to Quarantine — nothing is permanently deleted, and you can " +
        "reverse all of this. The reversible quarantine is the safety net, so no System Restore point is taken.";

    public MessageBoxUninstallDialogs(IFileLockInspector lockInspector, IAppSettings settings)
    {
        _lockInspector = lockInspector;
        _settings = settings;
    }

    public Task<bool> ConfirmAsync(InstalledApplication application)
    {
        string body = "The app's own uninstaller runs first, then ZalsaNia cleans up the leftovers it finds.";
        // Passes false and SafeNote, while the forced variant below passes true and ForceSafeNote;
        // otherwise the two differ only in wording.
        return Task.FromResult(MessageDialog.Confirm($"Uninstall {application.DisplayName}?", body, "Uninstall", false, SafeNote));
    }

    public Task<bool> ConfirmForceAsync(InstalledApplication application)
    {
        string body =
            "No working uninstaller was found, so ZalsaNia removes the app by identity — its Add/Remove " +
            "Programs entry, install folder and name-matched data. Name-only matches are shown for review.";
        return Task.FromResult(MessageDialog.Confirm($"Force uninstall {application.DisplayName}?", body, "Force uninstall", true, ForceSafeNote));
    }

    public void ShowForceResult(InstalledApplication application, UninstallReport? quarantineReport)
    {
        string heading, body;
        // Branches in order. A successful report with removed items opens the ring. No report
        // means nothing was found or nothing approved. A failed report explains the rollback. What
        // remains is a successful report that removed nothing, which is read as every selected
        // item being shared and protected.
        if (quarantineReport is not null && quarantineReport.Succeeded && quarantineReport.Removed.Length > 0)
        {
            var q = quarantineReport;
            // Example: 4 removed items show "4" over "items quarantined", with any pending-reboot
            // note added after the body.
            ShowRing(q.Removed.Length.ToString(),
                $"item{(q.Removed.Length == 1 ? "" : "s")} quarantined",
                WithRebootNote(application.DisplayName + " was force-removed by identity. Restore anything from Quarantine anytime.", q));
        }
        else if (quarantineReport is null)
        {
            heading = "Force uninstall";
            body = "Nothing was removed for " + application.DisplayName + " — nothing was found to remove, or you approved no items.";
            MessageDialog.Inform(heading, body);
        }
        else if (!quarantineReport.Succeeded)
        {
            heading = "Couldn't force-uninstall " + application.DisplayName;
            // A locked-file failure gets guidance that names the processes holding the path and
            // honours the auto-close setting. Any other failure gets the generic rollback text,
            // with a hint to try the normal uninstall first.
            body = LockedFileGuidance.IsLockedFileFailure(quarantineReport.FailureReason)
                ? LockedFileGuidance.ForcedRollbackBody(application.DisplayName, quarantineReport.FailureReason,
                    LockersFor(quarantineReport.FailureReason), _settings.AutoCloseLockedPrograms)
                : "ZalsaNia tried to force-remove " + application.DisplayName + ", but the removal failed and the whole run " +
                  "was rolled back — nothing on your system was changed.\n\n" + quarantineReport.FailureReason +
                  "\n\nTip: try the program's own uninstaller first — use the normal Uninstall rather than Force uninstall — " +
                  "then run ZalsaNia again to clean up any leftovers.";
            MessageDialog.Inform(heading, body);
        }
        else
        {
            heading = "Force uninstall";
            body = "Nothing was removed for " + application.DisplayName + " — every selected item is a shared component, so it is protected and kept.";
            MessageDialog.Inform(heading, body);
        }
    }

    private static void ShowRing(string bigNumber, string heading, string body)
    {
        var vm = new JobProgressViewModel(string.Empty, string.Empty, Icons.Quarantine, Array.Empty<JobStepViewModel>())
        {
            ResultHeading = heading,
            ResultBody = body,
        };
        vm.ResultValue = bigNumber;
        vm.Complete();
        var win = new JobProgressWindow { DataContext = vm, Owner = Application.Current?.MainWindow };
        win.ShowDialog();
    }

    public Task<IReadOnlyList<RemovalAction>?> ReviewLeftoversAsync(RemovalPlan leftovers)
    {
        var vm = new LeftoverReviewViewModel(leftovers, _settings);
        var win = new LeftoverReviewWindow { DataContext = vm, Owner = Application.Current?.MainWindow };
        // Null signals that the window was not confirmed; otherwise the view model's selected
        // actions are returned.
        return Task.FromResult<IReadOnlyList<RemovalAction>?>(win.ShowDialog() == true ? vm.SelectedActions : null);
    }

    public Task<bool> ConfirmRemovalBreakdownAsync(IReadOnlyList<RemovalAction> approved)
    {
        var vm = new RemovalBreakdownViewModel(approved, null);
        var dlg = new RemovalBreakdownWindow { DataContext = vm, Owner = Application.Current?.MainWindow };
        // The same breakdown review as the deep-clean dialog, with no extra explanation.
        return Task.FromResult(dlg.ShowDialog() == true);
    }

    public void ShowResult(UninstallFlowResult result, UninstallReport? quarantineReport)
    {
        // The ring is shown only for a Removed status whose leftover cleanup either did not run
        // (null report) or succeeded. Every other combination, including a failed cleanup after a
        // successful uninstall, falls through to the text from Describe.
        if (result.Status == UninstallFlowStatus.Removed && (quarantineReport is null || quarantineReport.Succeeded))
        {
            // A null report counts as 0, which gives an empty number, the "Removed" heading and
            // the no-longer-listed body. A successful report with zero removals takes the same
            // path. The null-forgiving use below is reached only when done > 0, which implies a
            // report exists.
            int done = quarantineReport is null ? 0 : quarantineReport.Removed.Length;
            ShowRing(done > 0 ? done.ToString() : string.Empty, done > 0 ? $"item{(done == 1 ? "" : "s")} quarantined" : "Removed",
                done > 0 ? WithRebootNote("The application was removed completely. Restore anything from Quarantine anytime.", quarantineReport!)
                         : "The application was uninstalled — it is no longer listed.");
        }
        else
        {
            MessageDialog.Inform("Uninstall result", Describe(result, quarantineReport));
        }
    }

    // Appends the pending-reboot note, if any, shared by the Normal and Force flows so a locked file removed at the
    // next restart never looks silently missed.
    private static string WithRebootNote(string body, UninstallReport report)
    {
        // A null note returns the body unchanged; otherwise the note follows after one space.
        string? note = LockedFileGuidance.PendingRebootNote(report);
        return note is null ? body : body + " " + note;
    }

    private IReadOnlyList<ZalsaNia.Core.LockingProcess> LockersFor(string? failureReason)
    {
        string? path = LockedFileGuidance.ExtractLockedPath(failureReason);
        // When no path can be extracted, the inspector is not called and an empty list is
        // returned.
        return path is null ? Array.Empty<ZalsaNia.Core.LockingProcess>() : _lockInspector.GetLockingProcesses(path);
    }

    public Task<bool> ConfirmBatchAsync(IReadOnlyList<InstalledApplication> applications)
    {
        // Each name becomes a bulleted line, and the lines are joined by newlines; e.g. apps A and
        // B give "  • A\n  • B".
        string names = string.Join("\n", applications.Select(a => "  • " + a.DisplayName));
        string body = names + "\n\nEach program's own uninstaller runs first, then ZalsaNia cleans up only the " +
            "leftovers it is confident about. Items matched only by name are left for you to review with a single Uninstall.";
        return Task.FromResult(MessageDialog.Confirm($"Uninstall {applications.Count} application(s)?", body, "Uninstall selected", false, SafeNote));
    }

    public void ShowBatchResult(BatchUninstallResult result)
    {
        var sb = new StringBuilder();
        // Example: RemovedCount 2 and Total 3 read "Removed 2 of 3 application(s)." The restart
        // and quarantine paragraphs are added only when their counts exceed zero.
        sb.Append($"Removed {result.RemovedCount} of {result.Total} application(s).");
        if (result.RebootRequiredCount > 0)
        {
            sb.Append($"\n\n{result.RebootRequiredCount} application(s) need a system restart to finish — restart Windows to complete them.");
        }

        if (result.QuarantinedTotal > 0)
        {
            sb.Append($"\n\n{result.QuarantinedTotal} leftover item(s) were moved to the ZalsaNia quarantine (reversible).");
        }

        // Items whose Removed is false are listed one bullet per app, with the short status phrase
        // from Describe(status).
        var incomplete = result.Items.Where(i => !i.Removed).ToList();
        if (incomplete.Count > 0)
        {
            sb.Append("\n\nNot fully removed:");
            foreach (var item in incomplete)
            {
                sb.Append($"\n  • {item.Application.DisplayName} — {Describe(item.Status)}");
            }
        }

        MessageDialog.Inform("Uninstall selected — result", sb.ToString());
    }

    public Task<bool> ConfirmForceBatchAsync(IReadOnlyList<InstalledApplication> applications)
    {
        string names = string.Join("\n", applications.Select(a => "  • " + a.DisplayName));
        string body = names + "\n\nThese have no working uninstaller, so each is removed by identity — its Add/Remove entry, " +
            "install folder and files. Only items ZalsaNia is confident about are removed; name-only matches are left for a single Force uninstall.";
        return Task.FromResult(MessageDialog.Confirm($"Force uninstall {applications.Count} application(s)?", body, "Force uninstall", true, ForceSafeNote));
    }

    public void ShowForceBatchResult(BatchForcedUninstallResult result)
    {
        var failed = result.Items.Where(i => !i.Succeeded).ToList();
        // The success count is derived, not read: AppCount 4 with one failed item reads
        // "Force-uninstalled 3 of 4 application(s)."
        var text = $"Force-uninstalled {result.AppCount - failed.Count} of {result.AppCount} application(s).";
        if (result.TotalQuarantined > 0)
        {
            text += $"\n\n{result.TotalQuarantined} item(s) were moved to the ZalsaNia quarantine (reversible).";
        }

        // A failed run was rolled back, so each of these is still installed.
        if (failed.Count > 0)
        {
            text += "\n\nNot removed (rolled back):" + string.Concat(failed.Select(i => $"\n  • {i.Application.DisplayName}"));
        }

        MessageDialog.Inform("Force uninstall selected — result", text);
    }

    public void ShowHuntNoMatch(string executablePath)
    {
        // The executable path is echoed first, followed by the likely reasons no installed program
        // matched it.
        MessageDialog.Inform(
            "Couldn't match that window",
            executablePath + "\n\nThe program may not be in Add/Remove Programs, or it records no install " +
            "location to match against.");
    }

    /// <summary>
    /// Short phrases for the batch list. Any status without a case, Removed included, falls back to
    /// its enum name.
    /// </summary>
    private static string Describe(UninstallFlowStatus status) => status switch
    {
        UninstallFlowStatus.RebootRequired => "needs a restart to finish",
        UninstallFlowStatus.StillPresent => "still listed (only partially removed)",
        UninstallFlowStatus.NoUninstaller => "no registered uninstaller",
        UninstallFlowStatus.UninstallerFailed => "the uninstaller could not be started",
        UninstallFlowStatus.TimedOut => "the uninstaller did not finish in time",
        UninstallFlowStatus.Cancelled => "cancelled",
        _ => status.ToString(),
    };

    private string Describe(UninstallFlowResult result, UninstallReport? quarantineReport)
    {
        // Starts with one sentence for the status, then appends at most one leftover paragraph
        // and, last, a restore-point note.
        var sb = new StringBuilder(result.Status switch
        {
            UninstallFlowStatus.Removed => "Uninstalled successfully — the application is no longer listed.",
            UninstallFlowStatus.RebootRequired =>
                "The uninstaller ran and needs a system restart to finish removing this application. " +
                "Restart Windows to complete it.",
            UninstallFlowStatus.StillPresent => "The uninstaller ran, but the application is still listed; it may be only partially removed.",
            UninstallFlowStatus.NoUninstaller => "This application has no registered uninstaller, so nothing was run.",
            UninstallFlowStatus.UninstallerFailed => "The uninstaller could not be started.",
            UninstallFlowStatus.TimedOut => "The uninstaller did not finish in time and was left running.",
            UninstallFlowStatus.Cancelled => "The uninstall was cancelled.",
            _ => "Unknown result.",
        });

        // The branches are exclusive and checked in order. First comes a successful report with
        // removals, then a failed report. Next is a successful report with no removals, read as
        // protected shared components. Last, with no report at all, come leftovers that were found
        // but none approved.
        if (quarantineReport is not null && quarantineReport.Succeeded && quarantineReport.Removed.Length > 0)
        {
            var q = quarantineReport;
            sb.Append(WithRebootNote(
                $"\n\n{q.Removed.Length} leftover item(s) were moved to the ZalsaNia quarantine (reversible).", q));
        }
        else if (quarantineReport is not null && !quarantineReport.Succeeded)
        {
            var q = quarantineReport;
            if (LockedFileGuidance.IsLockedFileFailure(q.FailureReason))
            {
                // Locked-file failures get guidance that lists the locking processes; other
                // failures print the raw reason under a rollback line.
                sb.Append("\n\n" + LockedFileGuidance.LeftoverRollbackNote(q.FailureReason, LockersFor(q.FailureReason), _settings.AutoCloseLockedPrograms));
            }
            else
            {
                sb.Append("\n\nThe leftover cleanup failed and was rolled back — nothing was removed.\n" + q.FailureReason);
            }
        }
        else if (quarantineReport is not null && quarantineReport.Removed.Length == 0)
        {
            sb.Append("\n\nThe selected leftovers are shared components, so they are protected and were kept.");
        }
        else if (result.Leftovers.Actions.Length > 0)
        {
            sb.Append("\n\nLeftovers were found but none were approved for removal.");
        }

        // Any outcome but Created is appended by its enum name. Example: RebootRequired, no
        // report, three leftover actions and a Created restore point yield the restart sentence
        // plus the not-approved line, with no restore-point note.
        if (result.RestorePoint.Outcome != RestorePointOutcome.Created)
        {
            sb.Append($"\n\nNo System Restore point was created ({result.RestorePoint.Outcome}).");
        }

        return sb.ToString();
    }
}
