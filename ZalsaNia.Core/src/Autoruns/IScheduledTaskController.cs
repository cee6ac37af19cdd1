namespace ZalsaNia.Core.Autoruns;

/// <summary>
/// Reads scheduled tasks and flips their enabled state through the Task Scheduler COM API. Reading never changes the system;
/// only <see cref="SetEnabled"/> does.
/// </summary>
public interface IScheduledTaskController
{
    /// <summary>Enumerates the scheduled tasks of interest as startup items.</summary>
    IReadOnlyList<StartupItem> List();

    /// <summary>Sets whether the task runs at logon/boot.</summary>
    void SetEnabled(string taskPath, bool enabled);
}
