using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Tests;

/// <summary>
/// Stands for the Windows Recycle Bin (WindowsRecycleBin): each path it is sent is moved into a bin
/// folder on disk; a path no longer there is skipped and left out of the result, as the shell's bin does.
/// </summary>
internal sealed class FolderRecycleBin(string binFolder) : IRecycleBin
{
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
            sent.Add(path);
        }

        return Task.FromResult<IReadOnlyList<string>>(sent);
    }

    // Listing, emptying and restoring are the Recycle Bin tab's, which no test here drives.
    public long GetRecycleBinSizeBytes() => throw new NotSupportedException();

    public Task<bool> EmptyRecycleBinAsync(CancellationToken ct = default) => throw new NotSupportedException();

    public Task<IReadOnlyList<RecycleBinEntry>> ListAsync(CancellationToken ct = default) => throw new NotSupportedException();

    public Task<bool> RestoreAsync(RecycleBinEntry entry, CancellationToken ct = default) => throw new NotSupportedException();
}
