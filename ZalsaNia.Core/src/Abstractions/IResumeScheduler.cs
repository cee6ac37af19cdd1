namespace ZalsaNia.Core.Abstractions;

/// <summary>Surface for arranging for the application to start again at the next logon.</summary>
public interface IResumeScheduler
{
    /// <summary>
    /// This only arranges the relaunch. The actual restart happens at the user's next logon.
    /// </summary>
    void ScheduleResumeOnNextLogon();
}
