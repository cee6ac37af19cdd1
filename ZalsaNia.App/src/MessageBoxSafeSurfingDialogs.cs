using ZalsaNia.App.ViewModels;

namespace ZalsaNia.App;

/// <summary>
/// Concrete <see cref="ISafeSurfingDialogs"/>: a confirmation via <see cref="MessageDialog"/>. Removal quarantines the
/// extension folders (reversible; re-add anytime) — the wording says so plainly and tells the user to close the browser
/// first so the files unlock.
/// </summary>
internal sealed class MessageBoxSafeSurfingDialogs : ISafeSurfingDialogs
{
    /// <summary>
    /// The count appears in both the title and the button, with plural wording only when count is
    /// not 1.
    /// </summary>
    public Task<bool> ConfirmRemoveAsync(int count)
    {
        string body =
            "Their extension folders are moved to the ZalsaNia quarantine (reversible — re-add anytime). " +
            "Close the affected browsers first so the files unlock.";
        var confirm = MessageDialog.Confirm(
            $"Remove {count} extension{(count == 1 ? string.Empty : "s")}?",
            body,
            $"Remove {count}",
            danger: false);
        return Task.FromResult(confirm);
    }
}
