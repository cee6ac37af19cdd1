using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using Serilog;

namespace ZalsaNia.App.Telemetry;

/// <summary>
/// Writes crash reports to the local spool. Never uploads — that is
/// <see cref="CrashReportUploader"/>'s job, run at the next startup, so a
/// crash handler never does network I/O while the process is already failing.
/// </summary>
public sealed class CrashReporter(ITelemetryGate ctx, CrashSpool spool, RecentLogBuffer recentLog, string appVersion) : ICrashReporter
{
    private readonly ITelemetryGate _gate = ctx;
    private readonly CrashSpool _spool = spool;
    private readonly RecentLogBuffer _recentLog = recentLog;
    private readonly string _appVersion = appVersion;
    // The UTF-8 byte cap on the exception+log body (~32 KiB).
    private const int MaxLogBytes = 32768;

    public void Report(System.Exception? ex, string source)
    {
        try
        {
            // Consent is checked HERE, not by the caller, so no call site can
            // forget to honour it. A crash with telemetry off is written
            // nowhere — not even to the local spool.
            if (!_gate.Enabled) return;

            var env = TelemetryEnvelope.Capture(_gate.InstallId(), _appVersion);

            var raw = $"CRASH [{source}]{Environment.NewLine}{ex}" +
                      $"{Environment.NewLine}{Environment.NewLine}--- recent log ---{Environment.NewLine}" +
                      _recentLog.Snapshot();
            // The whole text is scrubbed before the cap, so the line count covers the full
            // scrubbed text even if the excerpt is cut.
            var log = CapHead(LogScrubber.Scrub(raw), out var lineCount);

            // Spool.Write receives the serialized payload keyed by the event id, which lets the
            // uploader later find and delete each report separately.
            var json = JsonSerializer.Serialize(Payload(env, source, ex, log, lineCount));
            _spool.Write(env.EventId, json);
        }
        catch (Exception reporterEx)
        {
            // A broken reporter must degrade to "crash not reported", never to
            // a second crash inside the crash handler.
            Log.Debug(reporterEx, "Crash report capture failed");
        }
    }

    /// <summary>
    /// The exception is nullable because AppDomain exceptions may be null; exceptionType is then
    /// null and failureSummary reads "[appdomain] ".
    /// </summary>
    private static object Payload(TelemetryEnvelope env, string source, Exception? ex, string log, int lineCount) => new
    {
        schemaVersion = env.SchemaVersion,
        eventId = env.EventId,
        installId = env.InstallId,
        occurredAt = env.OccurredAt,
        tzIana = env.TzIana,
        tzWindows = env.TzWindows,
        utcOffsetMinutes = env.UtcOffsetMinutes,
        locale = env.Locale,
        appVersion = env.AppVersion,
        osVersion = env.OsVersion,
        osBuild = env.OsBuild,
        osArchitecture = env.OsArchitecture,
        elevated = env.Elevated,
        appChannel = env.AppChannel,
        eventType = "crash",
        operationResult = "failed",
        exceptionType = ex?.GetType().FullName,
        failureSummary = LogScrubber.Scrub($"[{source}] {ex?.Message}"),
        logLineCount = lineCount,
        logExcerpt = log,
    };

    /// <summary>
    /// Caps the string at <see cref="MaxLogBytes"/> UTF-8 bytes, keeping the
    /// head so the trigger exception survives. The line count is taken from
    /// the uncapped string. A multi-byte UTF-8 scalar (CJK, Cyrillic, emoji)
    /// can straddle the cut, so it is dropped whole to keep the head valid UTF-8.
    /// </summary>
    private static string CapHead(string s, out int lineCount)
    {
        lineCount = s.Count(c => c == '\n');
        if (Encoding.UTF8.GetByteCount(s) <= MaxLogBytes) return s;
        var bytes = Encoding.UTF8.GetBytes(s);
        var cut = MaxLogBytes;
        while (cut > 0 && (bytes[cut] & 0xC0) == 0x80) cut--;
        return Encoding.UTF8.GetString(bytes, 0, cut);
    }
}
