/*
 * Lists the kinds of uninstall action and a contract for reporting uninstall telemetry records,
 * either synchronously or asynchronously.
 */
namespace ZalsaNia.App.Telemetry;

public enum UninstallActionKind
{
    Native,
    Forced,
    Batch,
    Appx,
    Trace,
    Resume
}

public interface IUninstallTelemetry
{
    void Report(UninstallTelemetryRecord record);
    Task ReportAsync(UninstallTelemetryRecord record);
}
