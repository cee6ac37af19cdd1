/*
 * Exposes whether telemetry is enabled, an optional key, and an install identifier.
 */
namespace ZalsaNia.App.Telemetry;

public interface ITelemetryGate
{
    bool Enabled { get; }
    string? Key { get; }
    string InstallId();
}
