namespace ZalsaNia.Core.Abstractions;

/// <summary>Surface for scheduling deletion of files at the next restart, used only with explicit consent.</summary>
public interface IRebootDeleter
{
    /// <summary>
    /// Nothing is deleted now. Removal is deferred until the next restart.
    /// </summary>
    void ScheduleDelete(IEnumerable<string> paths);
}
