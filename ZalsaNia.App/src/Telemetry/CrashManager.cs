using System;
using System.Windows;
using System.Windows.Threading;
using Serilog;

namespace ZalsaNia.App.Telemetry;

/// <summary>
/// Captures unhandled exceptions from every thread the app can have and hands
/// them to an <see cref="ICrashReporter"/>.
/// </summary>
/// <remarks>
/// The WPF dispatcher handler is the important one. Without it an exception
/// thrown on the UI thread never reaches <see cref="AppDomain.UnhandledException"/>
/// — the dispatcher swallows it — so the worst failures look exactly like the
/// ones users report as "the app just stops".
/// </remarks>
public sealed class CrashManager(ICrashReporter reporter)
{
    private readonly ICrashReporter _reporter = reporter;
    private Action<Exception>? _notifyUser;

    public void Install(Application app, Action<Exception>? notifyUser = null)
    {
        ArgumentNullException.ThrowIfNull(app);
        _notifyUser = notifyUser;

        app.DispatcherUnhandledException += (_, e) =>
        {
            HandleUiThread(e.Exception);
            // Marking it handled stops the dispatcher from tearing down the app after the report
            // and notification.
            e.Handled = true; // keep the app alive — the user can still back out
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            HandleBackgroundThread(e.ExceptionObject as Exception, e.IsTerminating);

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            HandleTaskException(e.Exception);
            // Marking it observed stops an unobserved task exception from escalating under
            // runtimes configured to throw on it.
            e.SetObserved();
        };
    }

    public void HandleUiThread(Exception ex)
    {
        Log.Error(ex, "Unhandled UI exception");
        _reporter.Report(ex, "dispatcher");
        _notifyUser?.Invoke(ex);
    }

    public void HandleBackgroundThread(Exception? ex, bool terminating)
    {
        Log.Fatal(ex, "Unhandled background exception (terminating: {Terminating})", terminating);
        _reporter.Report(ex, "appdomain");
        // The process is about to end, so buffered Serilog sinks are flushed now or the fatal
        // entry may be lost.
        if (terminating) Log.CloseAndFlush();
    }

    public void HandleTaskException(Exception ex)
    {
        Log.Error(ex, "Unobserved task exception");
        _reporter.Report(ex, "taskscheduler");
    }
}
