using System.IO;
using System.Text.Json;
using Serilog;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Removal;

namespace ZalsaNia.App;

/// <summary>
/// The reboot-resume record as a JSON file in the data folder, so the uninstall it names survives
/// the restart. Saves go through a temp file and an atomic move like <see cref="JsonAppSettings"/>;
/// a missing or corrupt file reads as nothing pending.
/// </summary>
public sealed class JsonPendingUninstallStore : IPendingUninstallStore
{
    private readonly string _filePath;
    private readonly object _gate = new();

    /// <param name="filePath">Full path of the JSON file; its directory is created on demand.</param>
    public JsonPendingUninstallStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        _filePath = Path.GetFullPath(filePath);
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    /// <summary>Adds <paramref name="pending"/> to the file, in place of an earlier entry for the same program.</summary>
    public Task SaveAsync(PendingUninstall pending, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pending);
        lock (_gate)
        {
            try
            {
                var tempPath = _filePath + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(Read().Where(p => p.Application.Id != pending.Application.Id).Append(pending)));
                File.Move(tempPath, _filePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Resuming is additive: a record that cannot be written only means nothing is
                // resumed after the restart.
                Log.Warning(ex, "Could not record the pending uninstall of {App}", pending.Application.DisplayName);
            }
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<PendingUninstall>> ListAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            IReadOnlyList<PendingUninstall> pending = Read().OrderBy(p => p.RecordedAt).ToList();
            return Task.FromResult(pending);
        }
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Deleting a missing file is not an error, so clearing an empty store is a no-op.
            File.Delete(_filePath);
        }

        return Task.CompletedTask;
    }

    private PendingUninstall[] Read()
    {
        if (!File.Exists(_filePath))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<PendingUninstall[]>(File.ReadAllText(_filePath)) ?? [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
