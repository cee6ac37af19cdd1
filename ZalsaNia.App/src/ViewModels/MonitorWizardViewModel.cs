/*
 * Runs a four-step capture wizard: it takes a baseline snapshot, waits for the user to confirm an
 * install, then captures the changes against that baseline and summarizes them. RunAsync is meant
 * to be awaited once with the two capture delegates, and it advances the Steps states in order.
 * ConfirmInstalled and Cancel both complete one shared TaskCompletionSource that releases the
 * install wait, and Cancel also cancels the token given to both delegates. CloseRequested fires
 * whenever the run ends without completing.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalsaNia.Core;
using ZalsaNia.Core.Snapshots;

namespace ZalsaNia.App.ViewModels;

/// <summary>Interactive app-footprint capture wizard: baseline → install → capture.</summary>
public sealed partial class MonitorWizardViewModel : ObservableObject
{
    public ObservableCollection<JobStepViewModel> Steps { get; } =
    [
        new("Capturing a baseline snapshot"),
        new("Install your app, then click Done"),
        new("Capturing what changed"),
        new("Saved — exact footprint recorded"),
    ];

    [ObservableProperty] private string _title = "Monitor an install";
    [ObservableProperty] private string _description =
        "ZalsaNia watches the filesystem and registry to record exactly what your app creates.";
    [ObservableProperty] private bool _canCancel = true;
    [ObservableProperty] private bool _isAwaitingInstall;
    [ObservableProperty] private bool _isComplete;
    [ObservableProperty] private string _resultSummary = "";

    /// <summary>The captured footprint once the run completes; null if cancelled.</summary>
    public MonitorTraceResult? Result { get; private set; }
    public event Action? CloseRequested;

    /// <summary>
    /// This completes only once, and later TrySetResult calls are ignored, so whichever of
    /// ConfirmInstalled or Cancel comes first decides the outcome.
    /// </summary>
    private readonly TaskCompletionSource<bool> _installed = new();
    private readonly CancellationTokenSource _cts = new();

    /// <summary>Signals that the user has finished installing.</summary>
    public void ConfirmInstalled() => _installed.TrySetResult(true);

    public void Cancel()
    {
        _cts.Cancel();
        // This releases RunAsync if it is waiting for the install. Cancelling the token alone
        // would leave that await blocked, because nothing observes the token there.
        _installed.TrySetResult(false);
    }

    /// <summary>Minimum time a capture step stays in its running state.</summary>
    private const int CaptureMinMs = 1_400;

    public async Task RunAsync(
        Func<CancellationToken, Task<SystemSnapshot>> captureBaseline,
        Func<SystemSnapshot, CancellationToken, Task<MonitorTraceResult>> captureChanges)
    {
        try
        {
            var baseline = await RunCaptureStepAsync(0, () => captureBaseline(_cts.Token));

            Steps[1].State = JobStepState.Running;
            IsAwaitingInstall = true;
            var installed = await _installed.Task;
            IsAwaitingInstall = false;

            // Returns without setting Result, so the finally block raises CloseRequested.
            if (!installed || _cts.IsCancellationRequested) return;

            Steps[1].State = JobStepState.Done;
            // CanCancel is cleared before the change capture starts, although Cancel itself still
            // works on the token.
            CanCancel = false;

            var result = await RunCaptureStepAsync(2, () => captureChanges(baseline, _cts.Token));

            Steps[3].State = JobStepState.Running;
            await Task.Delay(450);
            Steps[3].State = JobStepState.Done;

            Result = result;
            ResultSummary = Describe(result);
            Title = "Footprint saved";
            Description = "ZalsaNia recorded exactly what this app added — remove it precisely anytime "
                        + "from Monitored installs.";
            IsComplete = true;
        }
        catch (OperationCanceledException) { /* cancelled mid-run */ }
        finally
        {
            // This covers cancellation, the early return and any other exception. A
            // non-cancellation exception still propagates after the event fires.
            if (!IsComplete) CloseRequested?.Invoke();
        }
    }

    /// <summary>An empty local sweep can finish in under 100 ms, so hold the
    /// step's running state long enough for it to read as real work.</summary>
    private async Task<T> RunCaptureStepAsync<T>(int index, Func<Task<T>> work)
    {
        var step = Steps[index];
        var startedAt = Environment.TickCount;
        step.State = JobStepState.Running;
        var value = await work();
        // For example, if the work takes 300 ms, remaining is 1,100 and the step waits that long.
        // If it takes 2,000 ms, remaining is negative and the step finishes at once.
        var remaining = CaptureMinMs - (Environment.TickCount - startedAt);
        if (remaining > 0) await Task.Delay(remaining);
        step.State = JobStepState.Done;
        return value;
    }

    private static string Describe(MonitorTraceResult result)
    {
        var total = result.TotalChanges;
        // A total of zero gets its own message, and a total of 1 uses the singular noun.
        if (total == 0)
            return "No changes were recorded under the monitored locations — the installer added nothing there.";
        var noun = total == 1 ? "change" : "changes";
        return $"Recorded {total:N0} {noun}: {result.FileSystemChangeCount:N0} file/folder "
             + $"and {result.RegistryChangeCount:N0} registry value(s).";
    }
}
