namespace ZalsaNia.Core.Abstractions;

/// <summary>
/// Surface for moving paths into the Windows Recycle Bin. Core remains free of any platform API while the real
/// implementation in the desktop layer wraps <c>SHFileOperation</c>/<c>IFileOperation</c>.
/// </summary>
public interface IRecycleBin
{
    /// <summary>
    /// Sends each path to the Recycle Bin and returns the paths that were actually sent. Paths that no longer exist
    /// are skipped silently and omitted from the result, so the caller can tell "nothing to recover" apart from a deletion.
    /// </summary>
    Task<IReadOnlyList<string>> SendToRecycleBinAsync(IReadOnlyList<string> paths, CancellationToken ct = default);

    /// <summary>Bytes currently held by the bin across all drives, or 0 when the bin cannot be queried.</summary>
    long GetRecycleBinSizeBytes();

    /// <summary>
    /// Permanently deletes everything in the bin with no confirmation prompt, sound, or animation. Reports true when
    /// the shell accepted the request; an already-empty bin counts as success so a retry is safe.
    /// </summary>
    Task<bool> EmptyRecycleBinAsync(CancellationToken ct = default);

    /// <summary>Lists what the bin currently holds, including where each item came from. Empty when the bin can't be read.</summary>
    Task<IReadOnlyList<RecycleBinEntry>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Puts one item back at its original location, letting the shell recreate parent folders. Reports true once the
    /// item is restored; false when the operation did not complete.
    /// </summary>
    Task<bool> RestoreAsync(RecycleBinEntry entry, CancellationToken ct = default);
}
