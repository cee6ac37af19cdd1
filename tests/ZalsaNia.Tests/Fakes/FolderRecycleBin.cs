using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Tests;

/// <summary>
/// Stands for the Windows Recycle Bin (WindowsRecycleBin): each path it is sent is moved into a bin
/// folder on disk and remembered with where it came from; a path no longer there is skipped and left
/// out of the result, as the shell's bin does.
/// </summary>
internal sealed class FolderRecycleBin(string binFolder) : IRecycleBin
{
    private readonly List<RecycleBinEntry> _entries = [];

    public Task<IReadOnlyList<string>> SendToRecycleBinAsync(IReadOnlyList<string> paths, CancellationToken ct = default)
    {
        Directory.CreateDirectory(binFolder);
        var sent = new List<string>();
        foreach (var path in paths)
        {
            bool isDirectory = Directory.Exists(path);
            if (!isDirectory && !File.Exists(path)) continue;

            var id = Path.Combine(binFolder, "$R" + Guid.NewGuid().ToString("N"));
            if (isDirectory) Directory.Move(path, id); else File.Move(path, id);
            long size = isDirectory
                ? new DirectoryInfo(id).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                : new FileInfo(id).Length;
            _entries.Add(new RecycleBinEntry(id, path, isDirectory, null, size));
            sent.Add(path);
        }

        return Task.FromResult<IReadOnlyList<string>>(sent);
    }

    public long GetRecycleBinSizeBytes() => _entries.Sum(e => e.SizeBytes);

    public Task<bool> EmptyRecycleBinAsync(CancellationToken ct = default)
    {
        foreach (var entry in _entries)
        {
            if (entry.IsDirectory) Directory.Delete(entry.Id, recursive: true); else File.Delete(entry.Id);
        }

        _entries.Clear();
        return Task.FromResult(true);
    }

    public Task<IReadOnlyList<RecycleBinEntry>> ListAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<RecycleBinEntry>>([.. _entries]);

    public Task<bool> RestoreAsync(RecycleBinEntry entry, CancellationToken ct = default)
    {
        if (!_entries.Remove(entry)) return Task.FromResult(false);

        Directory.CreateDirectory(Path.GetDirectoryName(entry.OriginalLocation)!);
        if (entry.IsDirectory) Directory.Move(entry.Id, entry.OriginalLocation); else File.Move(entry.Id, entry.OriginalLocation);
        return Task.FromResult(true);
    }
}
