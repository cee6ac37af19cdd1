using ZalsaNia.Core;
using ZalsaNia.Core.Snapshots;

namespace ZalsaNia.App.ViewModels;

public interface IMonitorDialogs
{
    /// <summary>
    /// Runs in two phases: changes are captured against the baseline, and a null from either phase
    /// ends the run.
    /// </summary>
    Task<MonitorTraceResult?> RunAsync(
        Func<CancellationToken, Task<SystemSnapshot?>> captureBaseline,
        Func<SystemSnapshot, CancellationToken, Task<MonitorTraceResult?>> captureChanges);
}
