using ZalsaNia.App.ViewModels;
using ZalsaNia.Core.Autoruns;

namespace ZalsaNia.App;

/// <summary>
/// Concrete <see cref="IStartupItemsDialogs"/>: a confirmation via <see cref="MessageDialog"/>. Disabling is reversible
/// (re-enable any time) — the body says exactly that, since a services change can affect related functionality until
/// re-enabled.
/// </summary>
internal sealed class MessageBoxStartupItemsDialogs : IStartupItemsDialogs
{
    public Task<bool> ConfirmDisableAsync(string name, StartupItemKind kind)
    {
        // Any kind other than Service is worded as a scheduled task.
        string noun = kind == StartupItemKind.Service ? "service" : "scheduled task";
        const string also =
            "It will no longer start automatically. This is reversible — re-enable it from this window. " +
            "(Disabling a service can affect related functionality until you re-enable it.)";
        // The name is wrapped in typographic quotes to match the other dialogs' titles.
        var confirm = MessageDialog.Confirm($"Disable the {noun} “{name}”?", also, "Disable");
        return Task.FromResult(confirm);
    }
}
