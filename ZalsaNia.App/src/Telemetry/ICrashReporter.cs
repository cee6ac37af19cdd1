/*
 * Reports an exception, which may be null, tagged with a string naming its source.
 */
namespace ZalsaNia.App.Telemetry;

public interface ICrashReporter
{
    void Report(Exception? ex, string source);
}
