namespace ZalsaNia.App.ViewModels;

/// <summary>
/// File reads and writes behind an interface, so the view models stay off the
/// disk and the tests can point it at a temp directory.
/// </summary>
public interface ITraceFileService
{
    /// <summary>
    /// Paths are passed through as given, so tests can point them at a temporary directory.
    /// </summary>
    Task WriteTextAsync(string path, string text, CancellationToken ct = default);

    /// <summary>Reads a whole file; <c>""</c> when there is nothing to read.</summary>
    Task<string> ReadTextAsync(string path, CancellationToken ct = default);
}
