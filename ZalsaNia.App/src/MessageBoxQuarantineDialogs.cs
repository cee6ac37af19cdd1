using ZalsaNia.App.ViewModels;

namespace ZalsaNia.App;

/// <summary>
/// Concrete <see cref="IQuarantineDialogs"/>: a destructive confirmation via <see cref="MessageDialog"/>.
/// Deleting the backup is irreversible but does NOT change the live system (the original was already removed when it was
/// quarantined) — the wording says exactly that.
/// </summary>
internal sealed class MessageBoxQuarantineDialogs : IQuarantineDialogs
{
    /// <summary>
    /// The item's own description comes first, followed by the irreversible-loss warning.
    /// </summary>
    public Task<bool> ConfirmDeleteAsync(string description)
    {
        string body = description +
            "\n\nZalsaNia discards its backup copy — an item deleted this way can no longer be restored. " +
            "Your live system is not changed (the original was already removed when it was quarantined).";
        // danger: true marks this as a destructive confirmation, because the backup copy cannot be
        // recovered once it is deleted.
        var confirm = MessageDialog.Confirm("Permanently delete this quarantined item?", body, "Delete", danger: true);
        return Task.FromResult(confirm);
    }

    public Task<bool> ConfirmDeleteAllAsync(int count)
    {
        // The wording separates losing the backups from any change to the live system, which is
        // left untouched.
        const string body =
            "ZalsaNia discards every backup it is keeping — none of these can be restored afterwards. " +
            "Your live system is not changed.";
        var confirm = MessageDialog.Confirm(
            $"Permanently delete all {count} quarantined item(s)?", body, "Empty quarantine", danger: true);
        return Task.FromResult(confirm);
    }
}
