using System.Text.Json;
using Microsoft.Win32;
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;
using RegistryHive = ZalsaNia.Core.RegistryHive;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// The restorable vault every removal goes through: one folder per item under the vault folder, holding
/// the moved file or folder and a <c>record.json</c> that says what it was and where it came from. A
/// registry value is kept as its name, kind and data in the record and deleted from the registry.
///
/// <para>A file that is in use cannot be moved: a copy goes into the vault and the original is staged for
/// deletion at the next restart, so the token says <see cref="QuarantineToken.CompletesAtReboot"/>. When
/// even that fails, nothing is left half-removed and the failure names the path through
/// <see cref="LockedFileMessage"/>.</para>
/// </summary>
public sealed class WindowsQuarantineStore : IQuarantineStore
{
    private const string RecordFile = "record.json";

    // Links inside a folder are neither followed nor copied, so nothing outside the item is touched.
    private static readonly EnumerationOptions Walk = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    private readonly string _vaultPath;
    private readonly IPendingRebootDeletes _pendingDeletes = new WindowsPendingRebootDeletes();

    /// <param name="vaultPath">The vault folder, e.g. <c>%LOCALAPPDATA%\ZalsaNia\Quarantine</c>; created on first use.</param>
    public WindowsQuarantineStore(string vaultPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(vaultPath);
        _vaultPath = Path.GetFullPath(vaultPath);
    }

    public Task<QuarantineToken> QuarantineAsync(RemovalAction action, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        return Task.Run(() => action switch
        {
            FileRemoval file => QuarantinePath(file.Target.FullPath),
            RegistryRemoval registry => QuarantineValue(registry.Target),
            _ => throw new NotSupportedException($"{action.GetType().Name} cannot be quarantined."),
        }, ct);
    }

    public Task RestoreAsync(QuarantineToken token, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(token);
        return Task.Run(() =>
        {
            var record = Load(token.Id) ?? throw new InvalidOperationException($"Nothing is quarantined under {token.Id}.");
            if (record.Restored)
                return;

            if (record.Value is { } value)
                RestoreValue(value);
            else
                RestorePath(record);
            Save(record with { Restored = true });
        }, ct);
    }

    public Task<IReadOnlyList<QuarantineEntry>> ListAsync(CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<QuarantineEntry>>(() =>
        [
            .. Records()
                .OrderByDescending(r => r.QuarantinedAt)
                .Select(r => new QuarantineEntry(Token(r), r.Description, r.QuarantinedAt, r.Restored)),
        ], ct);

    public Task DeleteAsync(QuarantineToken token, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(token);
        // An item staged for the next restart stays staged: deleting is the permanent removal.
        return Task.Run(() => DeleteItem(Folder(token.Id)), ct);
    }

    public Task<long> DeleteAllAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            long deleted = 0;
            foreach (var record in Records().ToList())
            {
                ct.ThrowIfCancellationRequested();
                DeleteItem(Folder(record.Id));
                deleted++;
            }

            return deleted;
        }, ct);

    private QuarantineToken QuarantinePath(string path)
    {
        // One spelling of the path ('\' only, no "..") for the record, the staged deletions and the restore.
        path = Path.GetFullPath(path);
        var isDirectory = Directory.Exists(path);
        if (!isDirectory && !File.Exists(path))
            throw new FileNotFoundException($"\"{path}\" no longer exists, so it was not quarantined.", path);

        var id = Guid.NewGuid().ToString("N");
        var folder = Folder(id);
        var storedName = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        var stored = Path.Combine(folder, storedName);
        Directory.CreateDirectory(folder);

        string[] staged;
        try
        {
            staged = isDirectory ? MoveDirectoryIn(path, stored) : MoveFileIn(path, stored);
        }
        catch (PartlyPutBackException partly)
        {
            // The vault still holds what could not be put back, so it is recorded and stays restorable.
            Save(new Record(id, QuarantineKind.Directory, path, DateTimeOffset.UtcNow, Restored: false, path,
                storedName, partly.Staged, Value: null));
            throw;
        }
        catch
        {
            DeleteItem(folder);
            throw;
        }

        var record = new Record(id, isDirectory ? QuarantineKind.Directory : QuarantineKind.File, path,
            DateTimeOffset.UtcNow, Restored: false, path, storedName, staged, Value: null);
        Save(record);
        return Token(record);
    }

    private string[] MoveFileIn(string path, string stored)
    {
        try
        {
            File.Move(path, stored);
            return [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // In use (a running program's files refuse the move with access denied): copy it below.
        }

        try
        {
            File.Copy(path, stored, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Locked(path);
        }

        return _pendingDeletes.TrySchedule(path) ? [path] : throw Locked(path);
    }

    /// <summary>
    /// A folder on the vault's volume with nothing in use is moved whole. Otherwise it is copied in, the
    /// copies are deleted at the source and what is in use is staged for the next restart, files before
    /// the folders that hold them.
    /// </summary>
    private string[] MoveDirectoryIn(string path, string stored)
    {
        if (SameVolume(path, stored))
        {
            try
            {
                Directory.Move(path, stored);
                return [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Something inside is in use: fall through to copy and stage.
            }
        }

        CopyTree(path, stored);
        var staged = new List<string>();
        foreach (var remaining in DeleteTree(path))
        {
            if (_pendingDeletes.TrySchedule(remaining))
            {
                staged.Add(remaining);
                continue;
            }

            // Put back everything already deleted, so the failure leaves the folder as it was. Should
            // that fall short, the vault copy is kept rather than lost.
            var cancelled = _pendingDeletes.Cancel(staged);
            string[] stillStaged = [.. staged.Where(p => !cancelled.Contains(p))];
            try
            {
                MergeBack(stored, path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new PartlyPutBackException(path, stillStaged);
            }

            throw stillStaged.Length > 0 ? new PartlyPutBackException(path, stillStaged) : Locked(remaining);
        }

        return [.. staged];
    }

    private void RestorePath(Record record)
    {
        var original = record.OriginalPath!;
        var stored = Path.Combine(Folder(record.Id), record.StoredName!);
        var isDirectory = record.Kind == QuarantineKind.Directory;

        if (record.Staged.Length > 0)
        {
            // A deletion still pending at the next restart would undo the restore; after the restart
            // the staged paths are gone and nothing is left to cancel.
            var cancelled = _pendingDeletes.Cancel(record.Staged);
            if (record.Staged.FirstOrDefault(p => !cancelled.Contains(p) && Exists(p)) is { } pending)
                throw new IOException($"\"{pending}\" is staged for removal at the next restart and could not be taken back.");
        }
        else if (Exists(original))
        {
            throw new IOException($"\"{original}\" already exists, so the quarantined copy was not put back.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(original)!);
        if (!isDirectory)
        {
            // A staged file whose deletion was cancelled is still in place; its vault copy just goes.
            if (!File.Exists(original))
                File.Move(stored, original);
        }
        else if (!Directory.Exists(original) && SameVolume(stored, original))
        {
            Directory.Move(stored, original);
        }
        else
        {
            MergeBack(stored, original);
        }

        DeleteItem(stored);
    }

    private QuarantineToken QuarantineValue(RegistryEntry target)
    {
        var name = target.ValueName ?? string.Empty;
        using var key = OpenKey(target.Hive, target.KeyPath)
            ?? throw new FileNotFoundException($"The registry key \"{target.KeyPath}\" no longer exists.");
        var data = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)
            ?? throw new FileNotFoundException($"The registry value \"{target.KeyPath}\\{name}\" no longer exists.");

        var id = Guid.NewGuid().ToString("N");
        var record = new Record(id, QuarantineKind.RegistryValue,
            $@"{key.Name}\{(name.Length == 0 ? "(Default)" : name)}", DateTimeOffset.UtcNow, Restored: false,
            OriginalPath: null, StoredName: null, Staged: [], SavedValue.From(target.Hive, target.KeyPath, name, key.GetValueKind(name), data));

        // The value is saved before it is deleted, so a failure in between can lose nothing.
        Save(record);
        try
        {
            key.DeleteValue(name);
        }
        catch
        {
            DeleteItem(Folder(id));
            throw;
        }

        return Token(record);
    }

    private static void RestoreValue(SavedValue value)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHiveMapping.ToWin32(value.Hive), RegistryView.Registry64);
        using var key = baseKey.CreateSubKey(value.KeyPath, writable: true);
        key.SetValue(value.Name, value.Data(), value.Kind == RegistryValueKind.Unknown ? RegistryValueKind.None : value.Kind);
    }

    private static RegistryKey? OpenKey(RegistryHive hive, string keyPath)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHiveMapping.ToWin32(hive), RegistryView.Registry64);
        return baseKey.OpenSubKey(keyPath, writable: true);
    }

    private static void CopyTree(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var directory in Directory.EnumerateDirectories(source, "*", Walk))
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));

        foreach (var file in Directory.EnumerateFiles(source, "*", Walk))
        {
            try
            {
                File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw Locked(file);
            }
        }
    }

    /// <summary>Deletes what it can; returns what is left, files first, then folders deepest first.</summary>
    private static List<string> DeleteTree(string path)
    {
        var remaining = new List<string>();
        foreach (var file in Directory.EnumerateFiles(path, "*", Walk).ToList())
        {
            try
            {
                File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
                File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                remaining.Add(file);
            }
        }

        foreach (var directory in Directory.EnumerateDirectories(path, "*", Walk).Append(path).OrderByDescending(d => d.Length).ToList())
        {
            try
            {
                Directory.Delete(directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                remaining.Add(directory);
            }
        }

        return remaining;
    }

    /// <summary>Moves back every vaulted file whose place is empty, recreating folders; nothing is overwritten.</summary>
    private static void MergeBack(string stored, string original)
    {
        Directory.CreateDirectory(original);
        foreach (var directory in Directory.EnumerateDirectories(stored, "*", Walk))
            Directory.CreateDirectory(Path.Combine(original, Path.GetRelativePath(stored, directory)));

        foreach (var file in Directory.EnumerateFiles(stored, "*", Walk).ToList())
        {
            var target = Path.Combine(original, Path.GetRelativePath(stored, file));
            if (!File.Exists(target))
                File.Move(file, target);
        }
    }

    /// <summary>Deletes a vault file or folder; files moved in from program folders are often read-only.</summary>
    private static void DeleteItem(string path)
    {
        if (File.Exists(path))
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
        else if (Directory.Exists(path))
        {
            foreach (var file in Directory.EnumerateFiles(path, "*", Walk))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(path, recursive: true);
        }
    }

    /// <summary>A folder whose failed move could not be undone whole; the rest of it stays in the vault.</summary>
    private sealed class PartlyPutBackException(string path, string[] staged)
        : IOException($"\"{path}\" could not be put back whole after a file in it was found in use; what is missing from it is kept in Quarantine.")
    {
        public string[] Staged { get; } = staged;
    }

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    private static bool SameVolume(string a, string b) =>
        string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    private static IOException Locked(string path) => new(LockedFileMessage.For(path));

    private static QuarantineToken Token(Record record) => new(record.Id) { CompletesAtReboot = record.Staged.Length > 0 };

    private string Folder(string id) => Path.Combine(_vaultPath, id);

    private IEnumerable<Record> Records() =>
        Directory.Exists(_vaultPath)
            ? Directory.EnumerateDirectories(_vaultPath).Select(d => Load(Path.GetFileName(d))).OfType<Record>()
            : [];

    /// <summary>Null for a folder without a readable record, which is then not part of the vault.</summary>
    private Record? Load(string id)
    {
        try
        {
            return JsonSerializer.Deserialize<Record>(File.ReadAllText(Path.Combine(Folder(id), RecordFile)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private void Save(Record record)
    {
        // Written beside and then moved over, so a crash never leaves a half-written record.
        var path = Path.Combine(Folder(record.Id), RecordFile);
        Directory.CreateDirectory(Folder(record.Id));
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(record));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>What record.json holds; Staged lists the paths set to be deleted at the next restart.</summary>
    private sealed record Record(
        string Id,
        QuarantineKind Kind,
        string Description,
        DateTimeOffset QuarantinedAt,
        bool Restored,
        string? OriginalPath,
        string? StoredName,
        string[] Staged,
        SavedValue? Value);

    /// <summary>A registry value as read, unexpanded; exactly one of the data members is set.</summary>
    private sealed record SavedValue(
        RegistryHive Hive,
        string KeyPath,
        string Name,
        RegistryValueKind Kind,
        string? Text,
        string[]? Lines,
        long? Number,
        byte[]? Bytes)
    {
        public static SavedValue From(RegistryHive hive, string keyPath, string name, RegistryValueKind kind, object data) =>
            new(hive, keyPath, name, kind, data as string, data as string[],
                data switch { int i => i, long l => l, _ => null }, data as byte[]);

        public object Data() => Kind switch
        {
            RegistryValueKind.DWord => (int)Number!.Value,
            RegistryValueKind.QWord => Number!.Value,
            RegistryValueKind.MultiString => Lines!,
            RegistryValueKind.String or RegistryValueKind.ExpandString => Text!,
            _ => Bytes ?? [],
        };
    }
}
