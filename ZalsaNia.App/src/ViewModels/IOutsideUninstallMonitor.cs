namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Watches for programs removed outside the app. Pause must be held while a matching removal runs,
/// or its diff scan is reported a second time.
/// </summary>
public interface IOutsideUninstallMonitor
{
    /// <summary>Flips the monitoring switch on. Idempotent.</summary>
    void Start();

    /// <summary>
    /// Pauses watching for as long as the returned handle lives. The matching
    /// action runs its own removal pipeline, which also diff-scans, so a second
    /// detection pointing at the same leftovers has to be dropped.
    /// </summary>
    IDisposable Pause();
}
