using ZalsaNia.App.ViewModels;
using ZalsaNia.Core;

namespace ZalsaNia.App;

/// <summary>
/// Concrete <see cref="IJunkDialogs"/>: a confirmation via <see cref="MessageDialog"/>. The items go to the Recycle Bin,
/// with the note that very large items may be removed permanently instead of implying everything is restorable.
/// </summary>
internal sealed class MessageBoxJunkDialogs : IJunkDialogs
{
    public Task<bool> ConfirmCleanAsync(int count, long bytes)
    {
        // Says "most", not "all", can be restored, because very large items may be removed
        // permanently.
        const string body =
            "Most can be restored from the Recycle Bin (very large items may be removed permanently); " +
            "the space is reclaimed when you empty it.";
        // The title carries the count and formatted size of what is being moved.
        var confirm = MessageDialog.Confirm(
            $"Move {count} junk item(s) ({ByteSizeFormatter.Format(bytes)}) to the Recycle Bin?",
            body,
            "Move to Recycle Bin");
        return Task.FromResult(confirm);
    }
}
