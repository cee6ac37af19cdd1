/*
 * Checks that the orchestrator quarantines only the Exact and High confidence removals in a plan
 * and reports Low and Shared ones as skipped. It also checks that a cancelled run whose rollback
 * restore fails says so in its failure reason.
 */
using ZalsaNia.Core;
using ZalsaNia.Core.Removal;
using Xunit;

namespace ZalsaNia.Tests;

public sealed class UninstallOrchestratorTests
{
    private static FileRemoval Leftover(string path, Confidence confidence) =>
        new(new FileSystemEntry(path, false, 1), confidence, "test");

    [Fact]
    public async Task ExecuteAsync_QuarantinesExactAndHigh_AndSkipsLowAndShared()
    {
        var store = new MemoryQuarantineStore();
        var exact = Leftover(@"C:\App\a.exe", Confidence.Exact);
        var high = Leftover(@"C:\App\b.dll", Confidence.High);
        var low = Leftover(@"C:\Users\u\AppData\App", Confidence.Low);
        var shared = Leftover(@"C:\Common\c.dll", Confidence.Shared);

        // The plan runs exact, low, high, shared. The asserts expect plan order kept within each
        // group: exact before high, and low before shared.
        var report = await new UninstallOrchestrator(store, new FixedClock())
            .ExecuteAsync(new RemovalPlan("App", [exact, low, high, shared]));

        Assert.True(report.Succeeded);
        Assert.Equal([exact, high], store.Quarantined);
        Assert.Equal<RemovalAction>([exact, high], report.Removed);
        Assert.Equal<RemovalAction>([low, shared], report.Skipped);
    }

    [Fact]
    public async Task Cancel_WithAFailedRestore_DoesNotClaimEverythingWasRestored()
    {
        using var cts = new CancellationTokenSource();
        var first = Leftover(@"C:\App\a.exe", Confidence.Exact);
        // The first move cancels the run, and its restore then fails.
        var store = new MemoryQuarantineStore { AfterQuarantine = cts.Cancel, FailRestore = true };

        // Cancelling inside the first quarantine stops the run before b.dll. The first item is
        // still reported in Removed, and the failure reason counts it as not restored.
        var report = await new UninstallOrchestrator(store, new FixedClock())
            .ExecuteAsync(new RemovalPlan("App", [first, Leftover(@"C:\App\b.dll", Confidence.High)]), cts.Token);

        Assert.False(report.Succeeded);
        Assert.Equal<RemovalAction>([first], report.Removed);
        Assert.StartsWith("Run cancelled.", report.FailureReason);
        Assert.DoesNotContain("all quarantined items were restored", report.FailureReason);
        Assert.Contains("1 item(s) could not be restored", report.FailureReason);
    }
}
