/*
 * Shows the review and outcome dialogs for removing a program whose install was traced. The review
 * reuses the removal-breakdown window with an explanation written for traced removal. The outcome
 * is a result ring on success, or a message carrying the rollback reason on failure. Both block
 * until closed.
 */
using System.Windows;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core;

namespace ZalsaNia.App;

/// <summary>
/// Concrete <see cref="ITracedProgramDialogs"/>: a review via the shared <see cref="RemovalBreakdownWindow"/>, and
/// a result ring. The review body is sharpened for process-traced removal (exactly what the install added,
/// quarantine not delete).
/// </summary>
internal sealed class MessageBoxTracedProgramDialogs : ITracedProgramDialogs
{
    public Task<bool> ConfirmRemoveAsync(IReadOnlyList<RemovalAction> actions)
    {
        string explanation = "Every item below was observed during the monitored install — a precise, "
            + "complete removal. Moved to Quarantine, fully reversible; nothing is permanently deleted.";
        var vm = new RemovalBreakdownViewModel(actions, explanation);
        var dlg = new RemovalBreakdownWindow { DataContext = vm, Owner = Application.Current?.MainWindow };
        return Task.FromResult(dlg.ShowDialog() == true);
    }

    public void ShowResult(UninstallReport report)
    {
        if (report.Succeeded)
        {
            // Each removed action counts as one item, so the ring shows Removed.Length. For
            // example, 5 actions read "5" over "items removed exactly".
            int done = report.Removed.Length;
            ShowRing(done > 0 ? done.ToString() : string.Empty,
                done > 0 ? $"item{(done == 1 ? "" : "s")} removed exactly" : "Removed",
                done > 0
                    ? "Quarantined exactly what the install added — restore anything from the Quarantine browser anytime."
                    : "Nothing was removed.");
        }
        else
        {
            MessageDialog.Inform("Remove traced program",
                "Removal failed and was rolled back; nothing was removed.\n\n" + report.FailureReason);
        }
    }

    private static void ShowRing(string bigNumber, string heading, string body)
    {
        var vm = new JobProgressViewModel(string.Empty, string.Empty, Icons.Quarantine, Array.Empty<JobStepViewModel>())
        {
            ResultHeading = heading,
            ResultBody = body,
        };
        // ResultValue is set after the initializer and before Complete(), as in the other result
        // rings here; an empty string leaves the big number blank.
        vm.ResultValue = bigNumber;
        vm.Complete();
        new JobProgressWindow { DataContext = vm, Owner = Application.Current?.MainWindow }.ShowDialog();
    }
}
