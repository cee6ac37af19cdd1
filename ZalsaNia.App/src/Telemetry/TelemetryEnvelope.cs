/*
 * Holds an immutable snapshot of machine and process context that is attached to each telemetry
 * post. Capture fills the required fields from the local time zone, UI culture, OS version and
 * architecture, and the caller's admin role, and stamps a new GUID and the current UTC time.
 * SchemaVersion defaults to 1 and AppChannel to "release" unless a caller sets them.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ZalsaNia.App.Telemetry;

public sealed record TelemetryEnvelope
{
    public int SchemaVersion { get; init; } = 1;
    public required string EventId { get; init; }
    public required string InstallId { get; init; }
    public required string OccurredAt { get; init; }
    public string? TzIana { get; init; }
    public required string TzWindows { get; init; }
    public int UtcOffsetMinutes { get; init; }
    public required string Locale { get; init; }
    public required string AppVersion { get; init; }
    public required string OsVersion { get; init; }
    public int OsBuild { get; init; }
    public required string OsArchitecture { get; init; }
    public bool Elevated { get; init; }
    public string AppChannel { get; init; } = "release";

    public static TelemetryEnvelope Capture(string installId, string appVersion)
    {
        var tz = TimeZoneInfo.Local;
        // The conversion returns false when the Windows id has no IANA mapping, which leaves
        // TzIana null while TzWindows still carries the raw id.
        string? iana = TimeZoneInfo.TryConvertWindowsIdToIanaId(tz.Id, out var ianaId) ? ianaId : null;

        // OccurredAt is round-trip "o" text in invariant culture, and UtcOffsetMinutes is the
        // current local offset truncated to whole minutes, so UTC+5:30 gives 330.
        return new TelemetryEnvelope
        {
            EventId = Guid.NewGuid().ToString(),
            InstallId = installId,
            OccurredAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            TzIana = iana,
            TzWindows = tz.Id,
            UtcOffsetMinutes = (int)DateTimeOffset.Now.Offset.TotalMinutes,
            Locale = CultureInfo.CurrentUICulture.Name,
            AppVersion = appVersion,
            OsVersion = Environment.OSVersion.VersionString,
            OsBuild = Environment.OSVersion.Version.Build,
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            Elevated = IsElevated()
        };
    }

    /// <summary>
    /// The current identity is disposed once the Administrators role check is done.
    /// </summary>
    private static bool IsElevated()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                      or UnauthorizedAccessException
                                      or PlatformNotSupportedException)
        {
            // Security, access and unsupported-platform failures count as not elevated; any other
            // exception reaches Capture's caller.
            return false;
        }
    }
}
