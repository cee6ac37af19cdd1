using System.IO;
using ZalsaNia.App.ViewModels;

namespace ZalsaNia.App;

/// <summary>Reads and writes trace archives as UTF-8 text at the paths the dialogs chose.</summary>
public sealed class TraceFileService : ITraceFileService
{
    public Task WriteTextAsync(string path, string text, CancellationToken ct = default) =>
        File.WriteAllTextAsync(path, text, ct);

    public async Task<string> ReadTextAsync(string path, CancellationToken ct = default)
    {
        try
        {
            return await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable file has nothing to read; the caller then reports that the
            // archive could not be imported.
            return string.Empty;
        }
    }
}
