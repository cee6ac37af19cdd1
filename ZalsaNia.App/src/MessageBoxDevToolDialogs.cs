using ZalsaNia.App.ViewModels;
using ZalsaNia.Core;

namespace ZalsaNia.App;

/// <summary>
/// Concrete <see cref="IDevToolDialogs"/>: a clean confirmation via <see cref="MessageDialog"/>. The caches are moved to
/// the Recycle Bin, with the note that very large caches may be removed permanently.
/// </summary>
internal sealed class MessageBoxDevToolDialogs : IDevToolDialogs
{
    public Task<bool> ConfirmCleanAsync(int count, long bytes)
    {
        // The wording hedges that very large caches may skip the Recycle Bin, so the user is not
        // promised that everything can be restored.
        const string body =
            "These are regenerable — your tools will re-download them when next needed. Most can be " +
            "restored from the Recycle Bin (very large caches may be removed permanently); the space is " +
            "reclaimed when you empty it.";
        // The count and formatted byte total head the prompt so the user sees how much will go
        // before confirming.
        var confirm = MessageDialog.Confirm(
            $"Move {count} developer cache(s) ({ByteSizeFormatter.Format(bytes)}) to the Recycle Bin?",
            body,
            "Clean selected");
        return Task.FromResult(confirm);
    }
}
