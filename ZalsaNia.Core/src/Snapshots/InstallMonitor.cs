/*
 * Captures a system snapshot before and after an install, diffs the two, and stores only the added
 * registry and file entries as a labeled footprint. Callers keep the baseline from
 * CaptureBaselineAsync and later pass it to CompleteAsync, which labels the trace with a detected
 * uninstall name or the fallback.
 */
using System.Collections.Immutable;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Snapshots;

public sealed class InstallMonitor(SystemSnapshotCapture capture, ISnapshotStore store)
{
    public Task<SystemSnapshot> CaptureBaselineAsync(CancellationToken ct = default)
    {
        return Task.Run(capture.Capture, ct);
    }

    public async Task<MonitorTraceResult> CompleteAsync(
        SystemSnapshot before,
        string fallbackLabel,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentException.ThrowIfNullOrWhiteSpace(fallbackLabel);

        // Capture runs on a thread-pool thread, and the token can only stop it before it starts.
        var after = await Task.Run(capture.Capture, ct).ConfigureAwait(false);
        var diff = SnapshotDiffer.Diff(before, after);

        var detectedName = InstalledNameDetector.Detect(diff.AddedRegistryEntries);
        var label = detectedName ?? fallbackLabel;

        var footprint = new SystemSnapshot(
            after.TakenAt,
            diff.AddedRegistryEntries,
            diff.AddedFileSystemEntries);

        var traceId = await store.SaveAsync(footprint, label, ct).ConfigureAwait(false);

        return new MonitorTraceResult(
            traceId,
            label,
            diff.AddedRegistryEntries.Length,
            diff.AddedFileSystemEntries.Length);
    }
}
