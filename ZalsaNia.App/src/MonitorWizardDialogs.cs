/*
 * Opens a modal wizard window, passes it the baseline and change-capture callbacks, and returns
 * whatever trace result its view model holds once it closes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core;
using ZalsaNia.Core.Snapshots;

namespace ZalsaNia.App;

/// <summary>
/// WPF implementation of <see cref="IMonitorDialogs"/>: shows <see cref="MonitorWizardWindow"/> and
/// hands back the trace result once it closes.
/// </summary>
internal sealed class MonitorWizardDialogs : IMonitorDialogs
{
    public Task<MonitorTraceResult?> RunAsync(
        Func<CancellationToken, Task<SystemSnapshot>> captureBaseline,
        Func<SystemSnapshot, CancellationToken, Task<MonitorTraceResult>> captureChanges)
    {
        // Owner is the currently active window, falling back to the main window.
        var window = new MonitorWizardWindow(captureBaseline, captureChanges)
        {
            Owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>()
                        .FirstOrDefault(w => w.IsActive)
                    ?? System.Windows.Application.Current?.MainWindow,
        };
        // ShowDialog blocks until the wizard closes, so the returned task is already completed.
        window.ShowDialog();
        return Task.FromResult(window.ViewModel.Result);
    }
}
