using System.IO;
using System.Text.Json;
using Serilog;
using ZalsaNia.Core.Detection;

namespace ZalsaNia.App;

/// <summary>
/// The flyout's "Always ignore" list as a JSON array of app ids in the data folder. Saves go
/// through a temp file and an atomic move like <see cref="JsonAppSettings"/>; a missing or corrupt
/// file reads as an empty list. Ids compare case-insensitively, as the detector keys them.
/// </summary>
public sealed class JsonIgnoredAppStore : IIgnoredAppStore
{
    private readonly string _filePath;
    private readonly object _gate = new();

    /// <param name="filePath">Full path of the JSON file; its directory is created on demand.</param>
    public JsonIgnoredAppStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        _filePath = Path.GetFullPath(filePath);
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    public Task<IReadOnlySet<string>> GetIgnoredIdsAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            return Task.FromResult<IReadOnlySet<string>>(Read());
        }
    }

    public Task IgnoreAsync(string appId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(appId);
        lock (_gate)
        {
            var ids = Read();
            // An id already on the list, in any casing, leaves the file as it is.
            if (!ids.Add(appId))
            {
                return Task.CompletedTask;
            }

            try
            {
                var tempPath = _filePath + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(ids.Order(StringComparer.OrdinalIgnoreCase)));
                File.Move(tempPath, _filePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The app is then reported again next time; nothing else depends on the list.
                Log.Warning(ex, "Could not save the ignored app {AppId}", appId);
            }
        }

        return Task.CompletedTask;
    }

    private HashSet<string> Read()
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(_filePath))
        {
            return ids;
        }

        try
        {
            ids.UnionWith(JsonSerializer.Deserialize<string[]>(File.ReadAllText(_filePath)) ?? []);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A damaged file counts as no ignored apps until the next save rewrites it.
        }

        return ids;
    }
}
