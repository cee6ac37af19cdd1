namespace ZalsaNia.App.ViewModels;

public interface ITraceArchiveDialogs
{
    /// <summary>Where to save, or null when the dialog was dismissed.</summary>
    Task<string?> PromptExportPathAsync(string suggestedFileName);

    /// <summary>Which archive to open, or null when the dialog was dismissed.</summary>
    Task<string?> PromptImportPathAsync();

    /// <summary><paramref name="label"/> names whatever was written — the trace name, or "whole vault".</summary>
    void ShowExportResult(string label, string path);

    /// <summary>
    /// Shows the label and the number of changes brought in.
    /// </summary>
    void ShowImportResult(string label, int changeCount);
    /// <summary>
    /// Shown when an archive cannot be imported.
    /// </summary>
    void ShowImportError();
}
