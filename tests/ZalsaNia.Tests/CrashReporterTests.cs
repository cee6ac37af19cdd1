/*
 * Checks the crash path. When the telemetry gate is on, CrashReporter writes a report into a
 * CrashSpool folder, including recent log lines captured by RecentLogBuffer. CrashReportUploader
 * later posts the spooled reports and, per HTTP status, drops or keeps each one. The handler
 * records requests, so the tests never touch the network.
 */
using System.Net;
using System.Text.Json;
using Serilog;
using Xunit;
using ZalsaNia.App.Telemetry;

namespace ZalsaNia.Tests;

public class CrashReporterTests : IDisposable
{
    private readonly string _spoolDir = Directory.CreateTempSubdirectory("zalsania-crash-").FullName;

    public void Dispose() => Directory.Delete(_spoolDir, recursive: true);

    private sealed class Gate(bool enabled) : ITelemetryGate
    {
        public bool Enabled => enabled;
        /// <summary>
        /// This key must arrive as the X-ZT-Key header, as the first test checks.
        /// </summary>
        public string? Key => "test-key";
        public string InstallId() => "install-1";
    }

    /// <summary>Records every request and answers each with one status, so nothing leaves the process.</summary>
    private sealed class CrashServer(HttpStatusCode status) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Request, string Body)> Received { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Each request is kept with its body read as text, so the JSON can be inspected after
            // FlushAsync returns.
            Received.Add((request, await request.Content!.ReadAsStringAsync(ct)));
            return new HttpResponseMessage(status);
        }
    }

    private static void ReportCrash(bool telemetryOn, CrashSpool spool)
    {
        // The logger writes into this buffer and is disposed before the report is made. The report
        // must still carry the logged line in its excerpt.
        var recentLog = new RecentLogBuffer();
        using (var log = new LoggerConfiguration().WriteTo.Sink(recentLog).CreateLogger())
            log.Information("Quarantine step 7 began");
        new CrashReporter(new Gate(telemetryOn), spool, recentLog, "1.2.3")
            .Report(new InvalidOperationException("vault missing"), "dispatcher");
    }

    [Fact]
    public async Task Report_SpoolsTheCrash_ThenFlushSendsItAndEmptiesTheSpool()
    {
        var spool = new CrashSpool(_spoolDir);
        ReportCrash(telemetryOn: true, spool);
        // Reporting only spools the report; nothing is sent until FlushAsync.
        Assert.Single(spool.Pending());

        var server = new CrashServer(HttpStatusCode.OK);
        await new CrashReportUploader(new HttpClient(server), new Gate(true), spool).FlushAsync();

        var (request, body) = Assert.Single(server.Received);
        Assert.Equal("test-key", Assert.Single(request.Headers.GetValues("X-ZT-Key")));
        using JsonDocument report = JsonDocument.Parse(body);
        Assert.Equal("crash", report.RootElement.GetProperty("eventType").GetString());
        Assert.Equal(typeof(InvalidOperationException).FullName, report.RootElement.GetProperty("exceptionType").GetString());
        Assert.Contains("Quarantine step 7 began", report.RootElement.GetProperty("logExcerpt").GetString());
        // A 200 answer removes the report from the spool.
        Assert.Empty(spool.Pending());
    }

    [Fact]
    public void Report_WithTelemetryOff_SpoolsNothing()
    {
        var spool = new CrashSpool(_spoolDir);

        ReportCrash(telemetryOn: false, spool);

        // With the gate off, not even a local report file is written.
        Assert.Empty(spool.Pending());
    }

    /// <summary>
    /// 400 means refused for good, so the report is deleted. 503 and 429 leave it in the spool for
    /// a later flush.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadRequest, 0)]         // refused for good: dropped
    [InlineData(HttpStatusCode.ServiceUnavailable, 1)] // kept for the next launch
    [InlineData(HttpStatusCode.TooManyRequests, 1)]    // rate-limited: kept too
    public async Task FlushAsync_KeepsAReportOnlyWhenTheServerMayTakeItLater(HttpStatusCode status, int left)
    {
        var spool = new CrashSpool(_spoolDir);
        ReportCrash(telemetryOn: true, spool);

        await new CrashReportUploader(new HttpClient(new CrashServer(status)), new Gate(true), spool).FlushAsync();

        Assert.Equal(left, spool.Pending().Count);
    }
}
