using ZalsaNia.App.ViewModels;
using ZalsaNia.Core;

namespace ZalsaNia.App;

/// <summary>
/// Concrete <see cref="IProjectArtifactsDialogs"/>: a clean confirmation via <see cref="MessageDialog"/>. It leads with
/// the regenerable story and notes that very large folders may be removed permanently rather than implying it is all
/// freely recoverable.
/// </summary>
internal sealed class MessageBoxProjectArtifactsDialogs : IProjectArtifactsDialogs
{
    public Task<bool> ConfirmCleanAsync(int count, long bytes)
    {
        // Leads with the point that these folders can be rebuilt, then hedges that very large
        // folders may be removed permanently.
        const string body =
            "These are regenerable (e.g. 'npm install' rebuilds node_modules). Most can be restored " +
            "from the Recycle Bin (very large folders may be removed permanently); the space is " +
            "reclaimed when you empty it.";
        var confirm = MessageDialog.Confirm(
            $"Move {count} project artifact(s) ({ByteSizeFormatter.Format(bytes)}) to the Recycle Bin?",
            body,
            "Clean selected");
        return Task.FromResult(confirm);
    }
}
