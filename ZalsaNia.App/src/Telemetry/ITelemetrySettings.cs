/*
 * Holds a single read-write flag that switches telemetry on or off.
 */
namespace ZalsaNia.App.Telemetry;

public interface ITelemetrySettings
{
    bool TelemetryEnabled { get; set; }
}
