/*
 * Shows the deep-clean dialogs: a modal review of removal actions, a count-and-size confirmation
 * for automatic cleaning, and the outcome of a run. The review and the outcome ring both open as
 * modal windows owned by the main window. Each method blocks until its window closes, so the
 * returned Task is already complete. A successful run shows a result ring, and a failed one shows
 * a plain message carrying the report's failure reason.
 */
using System.Windows;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core;

namespace ZalsaNia.App;

/// <summary>
/// Concrete <see cref="IDeepCleanDialogs"/>: a review window (the shared
/// <see cref="RemovalBreakdownWindow"/> — an orphan is a removal like any other) and
/// confirm / result messages. Nothing is deleted outright; everything is quarantined.
/// </summary>
internal sealed class MessageBoxDeepCleanDialogs : IDeepCleanDialogs
{
    public Task<bool> ConfirmReviewAsync(IReadOnlyList<RemovalAction> actions)
    {
        var vm = new RemovalBreakdownViewModel(actions, null);
        var dlg = new RemovalBreakdownWindow { DataContext = vm, Owner = Application.Current?.MainWindow };
        // ShowDialog returns a nullable bool, and only an explicit true confirms; null or false
        // both yield false.
        return Task.FromResult(dlg.ShowDialog() == true);
    }

    public Task<bool> ConfirmAutoCleanAsync(int count, long bytes)
    {
        var confirm = MessageDialog.Confirm(
            $"Auto-clean {count} safe orphan(s) ({ByteSizeFormatter.Format(bytes)})?",
            "These are unambiguous orphans — an uninstall registration whose folder is gone, " +
            "or an autostart entry pointing at a missing program. No per-item review needed; " +
            "everything is moved to the reversible Quarantine.",
            "Auto-clean");
        return Task.FromResult(confirm);
    }

    public void ShowResult(UninstallReport report)
    {
        if (report.Succeeded)
        {
            // Counted as the list shows orphans: the values of one key make one.
            int done = LeftoverReviewViewModel.Rows(report.Removed).Count;
            // Example: done = 1 shows "1" over "orphan quarantined", and done = 3 reads "orphans".
            // With done = 0 the big number is left empty and the heading reads "Removed".
            ShowRing(done > 0 ? done.ToString() : string.Empty, done > 0 ? $"orphan{(done == 1 ? "" : "s")} quarantined" : "Removed",
                done > 0
                    ? "Moved to the ZalsaNia quarantine — restore anything from the Quarantine browser anytime."
                    : "Nothing was removed.");
        }
        else
        {
            MessageDialog.Inform("Deep Clean",
                "No items were removed — the run was rolled back.\n\n" + report.FailureReason);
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
        var win = new JobProgressWindow
        {
            DataContext = vm,
            Owner = Application.Current?.MainWindow,
        };
        win.ShowDialog();
    }
}
