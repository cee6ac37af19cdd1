/*
 * Checks that a Serilog sink keeps log events grouped by the run id pushed into the log context,
 * and hands out a run's lines through Drain. Each run's lines are handed out only once, and at
 * most sixteen runs are held. Each test builds its own logger over a fresh buffer, and LogInRun
 * scopes one message to one run id.
 */
using Serilog;
using Xunit;
using Serilog.Context;
using ZalsaNia.App.Telemetry;

namespace ZalsaNia.Tests;

public class RunLogBufferTests
{
    /// <summary>
    /// Enrich.FromLogContext is what copies a pushed run id onto each event the buffer receives.
    /// </summary>
    private static Serilog.Core.Logger LoggerInto(RunLogBuffer buffer)
        => new LoggerConfiguration().Enrich.FromLogContext().WriteTo.Sink(buffer).CreateLogger();

    private static void LogInRun(ILogger log, Guid runId, string message)
    {
        // Disposing the pushed property ends the scope, so an event logged after it, like "outside
        // any run", carries no run id.
        using (LogContext.PushProperty(RunLogBuffer.RunIdProperty, runId))
        {
            log.Information(message);
        }
    }

    [Fact]
    public void Drain_ReturnsOnlyThatRunsLines_Once()
    {
        var buffer = new RunLogBuffer();
        using var log = LoggerInto(buffer);
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();

        LogInRun(log, first, "first run starts");
        LogInRun(log, second, "second run starts");
        log.Information("outside any run");
        LogInRun(log, first, "first run ends");

        string drained = buffer.Drain(first);
        Assert.Contains("first run starts", drained);
        Assert.Contains("first run ends", drained);
        Assert.DoesNotContain("second run", drained);
        Assert.DoesNotContain("outside any run", drained);
        // A second drain of the same run gives the empty string, so draining removes that run's
        // lines.
        Assert.Equal(string.Empty, buffer.Drain(first));
        Assert.Contains("second run starts", buffer.Drain(second));
    }

    [Fact]
    public void Emit_PastSixteenRuns_DropsTheOldestRun()
    {
        var buffer = new RunLogBuffer();
        using var log = LoggerInto(buffer);
        // Seventeen runs are one past sixteen, so runs[0] is the oldest and the one expected to be
        // dropped.
        Guid[] runs = Enumerable.Range(0, 17).Select(_ => Guid.NewGuid()).ToArray();

        foreach (Guid run in runs)
        {
            LogInRun(log, run, "line of " + run);
        }

        Assert.Equal(string.Empty, buffer.Drain(runs[0]));
        Assert.Contains("line of " + runs[1], buffer.Drain(runs[1]));
        Assert.Contains("line of " + runs[16], buffer.Drain(runs[16]));
    }
}
