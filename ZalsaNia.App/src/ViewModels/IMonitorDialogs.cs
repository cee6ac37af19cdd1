using ZalsaNia.Core;
using ZalsaNia.Core.Snapshots;

namespace ZalsaNia.App.ViewModels;

public interface IMonitorDialogs
{
    /// <summary>
    /// Runs in two phases: changes are captured against the baseline. The result is null when the
    /// user cancels the run.
    /// </summary>
    Task<MonitorTraceResult?> RunAsync(
        Func<CancellationToken, Task<SystemSnapshot>> captureBaseline,
        Func<SystemSnapshot, CancellationToken, Task<MonitorTraceResult>> captureChanges);
}
