/*
 * Asks where to write or read a trace archive through the standard Windows file dialogs, and
 * reports how an export or import ended in an informational message. Each prompt runs its modal
 * dialog synchronously and returns an already completed task holding the chosen path, or null if
 * the user cancelled.
 */
using Microsoft.Win32;
using ZalsaNia.App.ViewModels;

namespace ZalsaNia.App;

/// <summary>
/// The Windows save and open dialogs for <c>.zttrace</c> archives, and the outcome messages
/// through <see cref="MessageDialog"/>.
/// </summary>
public sealed class TraceArchiveDialogs : ITraceArchiveDialogs
{
    /// <summary>
    /// Display text and pattern pairs separated by bars, shared by both dialogs; the second pair
    /// still lets a file with any extension be picked.
    /// </summary>
    private const string Filter = "ZalsaNia trace (*.zttrace)|*.zttrace|All files (*.*)|*.*";

    public Task<string?> PromptExportPathAsync(string suggestedFileName)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export trace",
            FileName = suggestedFileName,
            DefaultExt = ".zttrace",
            Filter = Filter,
            OverwritePrompt = true,
        };
        // ShowDialog returns a nullable bool, so only an explicit true counts as confirmed;
        // cancelling or closing the dialog yields a null path.
        return Task.FromResult(dialog.ShowDialog() == true ? dialog.FileName : null);
    }

    public Task<string?> PromptImportPathAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import trace",
            Filter = Filter,
            CheckFileExists = true,
        };
        return Task.FromResult(dialog.ShowDialog() == true ? dialog.FileName : null);
    }

    public void ShowExportResult(string label, string path) =>
        MessageDialog.Inform("Trace exported", $"{label} was saved to {path}.");

    public void ShowImportResult(string label, int changeCount) =>
        MessageDialog.Inform("Trace imported",
            $"{label} was added to your monitored programs with {changeCount:N0} recorded change{(changeCount == 1 ? "" : "s")}.");

    public void ShowImportError() =>
        MessageDialog.Inform("Couldn't import the trace",
            "The file is not a ZalsaNia trace archive, or it is damaged. Nothing was imported.");
}
