/*
 * Confirms a clear of the selected Windows recent lists, then reports how many lists and entries
 * were moved to quarantine, each through a blocking message dialog.
 */
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core.Mru;

namespace ZalsaNia.App;

/// <summary>
/// Concrete <see cref="IMruDialogs"/>: a confirmation via <see cref="MessageDialog"/>, plus a clean
/// summary. The clean is quarantined (reversible).
/// </summary>
internal sealed class MessageBoxMruDialogs : IMruDialogs
{
    public Task<bool> ConfirmCleanAsync(int lists, int entries)
    {
        const string body =
            "This empties recent histories such as the Run dialog, the Explorer address bar, recent " +
            "documents and the file-dialog history. The entries are moved to the ZalsaNia quarantine " +
            "(reversible) — you can restore them from the Quarantine browser.";
        // Pluralises by hand: entries = 1 reads "entry", and any other count, 0 included, reads
        // "entries".
        var confirm = MessageDialog.Confirm(
            $"Clear {lists} Windows recent-list(s) ({entries} entr{(entries == 1 ? "y" : "ies")})?",
            body,
            "Clear selected");
        return Task.FromResult(confirm);
    }

    public void ShowCleanResult(MruCleanResult result)
    {
        // The zero check looks only at Entries, so a result with lists but no entries still
        // reports that nothing was cleared.
        string body = result.Entries <= 0
            ? "Nothing was cleared."
            : $"Cleared {result.Lists} recent-list(s) — {result.Entries} " +
              $"entr{(result.Entries == 1 ? "y" : "ies")} moved to quarantine.\n\n" +
              "Restore them any time from the Quarantine browser.";
        MessageDialog.Inform("Clear Windows history", body);
    }
}
