namespace ZalsaNia.Core.Abstractions;

/// <summary>Surface for finding which processes currently hold a lock on a file or directory.</summary>
public interface IFileLockInspector
{
    /// <summary>
    /// An empty list means nothing was found holding the path.
    /// </summary>
    IReadOnlyList<LockingProcess> GetLockingProcesses(string path);
}
