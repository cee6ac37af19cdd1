/*
 * Sends uninstall outcomes as JSON POSTs to remote endpoints when the telemetry gate allows it.
 * ReportAsync captures one envelope and reuses it for the event post. For failed outcomes that
 * opted into log upload, it reuses the same envelope for a second post that carries the run's
 * drained, scrubbed and size-capped log, so both posts share one EventId. Report starts the same
 * work without awaiting it, and any exception inside is logged at debug level and swallowed.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Serilog;

namespace ZalsaNia.App.Telemetry;

public sealed class UninstallTelemetryService : IUninstallTelemetry
{
    private const string EventEndpoint = "https://telemetry.example/api/telemetry/uninstall";
    private const string FailureEndpoint = "https://telemetry.example/api/telemetry/failure";
    /// <summary>
    /// Upper bound on the uploaded log, in UTF-8 bytes (65,536).
    /// </summary>
    private const int MaxLogBytes = 64 * 1024;
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    private readonly HttpClient _http;
    private readonly ITelemetryGate _gate;
    private readonly RunLogBuffer _logBuffer;
    private readonly string _appVersion;

    public UninstallTelemetryService(HttpClient http, ITelemetryGate ctx,
        RunLogBuffer logBuffer, string appVersion)
    {
        _http = http;
        _gate = ctx;
        _logBuffer = logBuffer;
        _appVersion = appVersion;
    }

    /// <summary>
    /// The discarded task relies on ReportAsync's catch-all, so no exception escapes.
    /// </summary>
    public void Report(UninstallTelemetryRecord record) => _ = ReportAsync(record);

    public async Task ReportAsync(UninstallTelemetryRecord record)
    {
        try
        {
            // Checked first, so a disabled gate sends nothing and leaves the run's log in the
            // buffer.
            if (!_gate.Enabled) return;

            var env = TelemetryEnvelope.Capture(_gate.InstallId(), _appVersion);

            await PostAsync(EventEndpoint, EventPayload(env, record)).ConfigureAwait(false);

            // Runs only if the event post did not throw; a throw there jumps to the catch and
            // skips this post.
            if (record.UploadFailureLog && TelemetryOutcome.IsFailure(record.Outcome))
            {
                // The newline count comes from the scrubbed log before capping, so it can exceed
                // the lines actually sent.
                var log = Cap(LogScrubber.Scrub(_logBuffer.Drain(record.RunId)), out int lines);
                await PostAsync(FailureEndpoint, FailurePayload(env, record, log, lines))
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Uninstall telemetry report failed");
        }
    }

    private async Task PostAsync(string url, object payload)
    {
        var json = JsonSerializer.Serialize(payload);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        request.Headers.Add("X-ZT-Key", _gate.Key);

        // Each post gets its own 10-second timeout; a cancellation surfaces as an exception that
        // ReportAsync catches.
        using var cts = new CancellationTokenSource(RequestTimeout);
        using var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
    }

    private static object EventPayload(TelemetryEnvelope env, UninstallTelemetryRecord r) => new
    {
        env.SchemaVersion, env.EventId, env.InstallId, env.OccurredAt, env.TzIana, env.TzWindows,
        env.UtcOffsetMinutes, env.Locale, env.AppVersion, env.OsVersion, env.OsBuild,
        env.OsArchitecture, env.Elevated, env.AppChannel,
        action = ActionString(r.Action), r.Outcome,
        r.TargetName, r.TargetPublisher, r.TargetVersion, r.TargetId, r.DurationMs,
        r.LeftoverCount, r.QuarantinedCount, r.RestorePointCreated, r.NativeExitCode,
        r.BatchSize, r.VerificationChecks, r.VerificationWaitMs
    };

    /// <summary>
    /// rollbackAttempted is true only when Outcome is exactly "rolledBack", and the error summary
    /// is scrubbed separately from the log.
    /// </summary>
    private static object FailurePayload(TelemetryEnvelope env, UninstallTelemetryRecord r,
        string log, int lineCount) => new
    {
        env.SchemaVersion, env.EventId, env.InstallId, env.OccurredAt, env.TzIana, env.TzWindows,
        env.UtcOffsetMinutes, env.Locale, env.AppVersion, env.OsVersion, env.OsBuild,
        env.OsArchitecture, env.Elevated, env.AppChannel,
        action = ActionString(r.Action), r.Outcome,
        r.TargetName, r.TargetPublisher, r.TargetVersion, r.TargetId, r.FailedStep,
        rollbackAttempted = r.Outcome == "rolledBack", r.ErrorType,
        errorSummary = LogScrubber.Scrub(r.ErrorSummary),
        r.VerificationChecks, r.VerificationWaitMs, logLineCount = lineCount,
        log
    };

    /// <summary>
    /// 64 KB cap counted in UTF-8 bytes, dropping oldest first.
    /// </summary>
    private static string Cap(string s, out int lineCount)
    {
        lineCount = s.Count(c => c == '\n');
        if (Encoding.UTF8.GetByteCount(s) <= MaxLogBytes) return s;

        var bytes = Encoding.UTF8.GetBytes(s);
        // Keeps the newest bytes. A 70,000-byte log starts at byte 4,464, then skips any UTF-8
        // continuation bytes (10xxxxxx), so the text begins on a character boundary and may end up
        // a few bytes under the cap.
        int start = bytes.Length - MaxLogBytes;
        while (start < bytes.Length && (bytes[start] & 0xC0) == 0x80) start++;
        return Encoding.UTF8.GetString(bytes, start, bytes.Length - start);
    }

    /// <summary>
    /// Enum values not listed here fall back to "native".
    /// </summary>
    private static string ActionString(UninstallActionKind a) => a switch
    {
        UninstallActionKind.Native => "native",
        UninstallActionKind.Forced => "forced",
        UninstallActionKind.Batch => "batch",
        UninstallActionKind.Appx => "appx",
        UninstallActionKind.Trace => "trace",
        UninstallActionKind.Resume => "resume",
        _ => "native"
    };
}
