using ZalsaNia.App.ViewModels;

namespace ZalsaNia.App;

/// <summary>
/// Concrete <see cref="IRecycleBinDialogs"/>: a destructive confirmation via <see cref="MessageDialog"/>. Emptying is
/// irreversible, and the body says so.
/// </summary>
internal sealed class MessageBoxRecycleBinDialogs : IRecycleBinDialogs
{
    public Task<bool> ConfirmEmptyAsync(long bytes)
    {
        // Emptying the Recycle Bin is permanent, so the prompt says so outright and is flagged as
        // dangerous.
        const string body = "This cannot be undone — the items are already-deleted files and will be gone for good.";
        var confirm = MessageDialog.Confirm(
            $"Permanently empty the Recycle Bin and reclaim {ByteSizeFormatter.Format(bytes)}?",
            body,
            "Empty Recycle Bin",
            danger: true);
        return Task.FromResult(confirm);
    }

    public void ShowEmptyFailed() =>
        MessageDialog.Inform("Recycle Bin not emptied",
            "Windows could not empty the Recycle Bin, so its items may still be there. The list shows what it holds now.");
}
