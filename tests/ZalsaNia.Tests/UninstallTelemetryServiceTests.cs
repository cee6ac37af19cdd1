/*
 * Checks that reporting a failed uninstall run posts twice through a recording HTTP handler. The
 * first post goes to a path ending in /uninstall. The second goes to one ending in /failure, with
 * a JSON body carrying the target name and the log buffered for that run alone. The gate is always
 * enabled with a fixed key and install id, so the report is not held back.
 */
using System.Net;
using System.Text.Json;
using Serilog;
using Serilog.Context;
using Xunit;
using ZalsaNia.App.Telemetry;

namespace ZalsaNia.Tests;

public class UninstallTelemetryServiceTests
{
    private sealed class OpenGate : ITelemetryGate
    {
        public bool Enabled => true;
        public string? Key => "test-key";
        public string InstallId() => "install-1";
    }

    /// <summary>Records every request body and answers 200, so nothing leaves the process.</summary>
    private sealed class RecordingHandler : HttpMessageHandler
    {
        public List<(Uri Url, string Body)> Posts { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Posts.Add((request.RequestUri!, await request.Content!.ReadAsStringAsync(ct)));
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }

    [Fact]
    public async Task ReportAsync_FailedRun_SendsTheRecordAndThatRunsLog()
    {
        var buffer = new RunLogBuffer();
        Guid runId = Guid.NewGuid();
        // Two events go into the buffer under different run ids; the first belongs to another run
        // and must stay out of the sent log.
        using (var log = new LoggerConfiguration().Enrich.FromLogContext().WriteTo.Sink(buffer).CreateLogger())
        {
            using (LogContext.PushProperty(RunLogBuffer.RunIdProperty, Guid.NewGuid()))
                log.Information("other run line");
            using (LogContext.PushProperty(RunLogBuffer.RunIdProperty, runId))
                log.Warning("uninstaller exited with {Code}", 1603);
        }

        var handler = new RecordingHandler();
        var service = new UninstallTelemetryService(new HttpClient(handler), new OpenGate(), buffer, "1.2.3");

        await service.ReportAsync(new UninstallTelemetryRecord(UninstallActionKind.Native, "failed", runId)
        {
            TargetName = "Sample App",
        });

        Assert.Equal(2, handler.Posts.Count);
        Assert.EndsWith("/uninstall", handler.Posts[0].Url.AbsolutePath);
        Assert.EndsWith("/failure", handler.Posts[1].Url.AbsolutePath);
        using JsonDocument failure = JsonDocument.Parse(handler.Posts[1].Body);
        Assert.Equal("Sample App", failure.RootElement.GetProperty("TargetName").GetString());
        string sentLog = failure.RootElement.GetProperty("log").GetString()!;
        // The message template is rendered, so {Code} shows as 1603 in the sent text.
        Assert.Contains("uninstaller exited with 1603", sentLog);
        Assert.DoesNotContain("other run line", sentLog);
    }
}
