using System.IO;

namespace ZalsaNia.App.Config;

/// <summary>
/// File-backed cache for the last verified config. Writes are atomic (temp file plus
/// move) and serialized; a corrupt or unreadable file reads as <c>null</c>.
/// </summary>
public sealed class JsonConfigStore : IConfigStore
{
    private readonly string _filePath;
    private readonly object _gate = new();

    /// <param name="filePath">Full path of the cache file; its directory is created on demand.</param>
    public JsonConfigStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        // The path is resolved once here, so later changes to the working directory do not move
        // the cache.
        _filePath = Path.GetFullPath(filePath);
        string? directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
    }

    /// <inheritdoc />
    public AppConfig? Read()
    {
        try
        {
            // A missing file reads as null and does not throw; corrupt content also reads as null
            // through TryParse.
            return File.Exists(_filePath) ? ConfigJson.TryParse(File.ReadAllText(_filePath)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public void Write(AppConfig config)
    {
        // The lock keeps two writers from sharing the temporary file at the same time.
        lock (_gate)
        {
            try
            {
                // The config is written to a temporary file first, so a crash partway through
                // leaves the previous cache file intact.
                string tempPath = _filePath + ".tmp";
                File.WriteAllText(tempPath, ConfigJson.Serialize(config));
                // Moving with overwrite replaces the file in one step, so a reader sees either the
                // old document or the new one, never a partial file.
                File.Move(tempPath, _filePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Cache is best-effort; the current in-memory snapshot still stands.
            }
        }
    }
}
