using ZalsaNia.App.ViewModels;
using ZalsaNia.Core;

namespace ZalsaNia.App;

/// <summary>
/// Concrete <see cref="IHistoryDialogs"/>: a clean confirmation via <see cref="MessageDialog"/>, clarifying that very
/// large items may be removed permanently, that this signs the user out of sites, and that open items are skipped.
/// </summary>
internal sealed class MessageBoxHistoryDialogs : IHistoryDialogs
{
    public Task<bool> ConfirmCleanAsync(int count, long bytes)
    {
        // Warns that cookies are cleared and that files the browser has open are skipped, so a
        // partial clean while the browser is running is expected, not a failure.
        const string body =
            "This clears history and cached content and signs you out of sites (cookies). Close the " +
            "browser first for a full clean — items it has open are skipped. Most can be restored from " +
            "the Recycle Bin (very large items may be removed permanently); the space is reclaimed when " +
            "you empty it.";
        var confirm = MessageDialog.Confirm(
            $"Move {count} browser-history item(s) ({ByteSizeFormatter.Format(bytes)}) to the Recycle Bin?",
            body,
            "Clear to Recycle Bin");
        return Task.FromResult(confirm);
    }
}
