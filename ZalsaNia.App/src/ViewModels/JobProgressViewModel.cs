using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Drives the shared cleanup progress screen: a running step list, an animated overall percentage and,
/// once complete, the result header plus any items that were skipped.
/// </summary>
public sealed partial class JobProgressViewModel : ObservableObject
{
    /// <summary>
    /// Children start ticked, so the running total is the full step list as given.
    /// </summary>
    public JobProgressViewModel(
        string title,
        string sub,
        Geometry icon,
        IEnumerable<JobStepViewModel> steps
    )
    {
        Title = title;
        Sub = sub;
        Icon = icon;
        Steps = new ObservableCollection<JobStepViewModel>(steps);
    }

    // --- Screen header -----------------------------------------------------------------------

    public string Title { get; }
    public string Sub { get; }
    public Geometry Icon { get; }

    public ObservableCollection<JobStepViewModel> Steps { get; }

    // --- Progress ----------------------------------------------------------------------------

    [ObservableProperty]
    public partial double Percent { get; set; }

    [ObservableProperty]
    public partial string PercentText { get; set; } = "0%";

    [ObservableProperty]
    public partial string StepLabel { get; set; } = "Starting…";

    // --- Completion --------------------------------------------------------------------------

    [ObservableProperty]
    public partial bool IsComplete { get; set; }

    [ObservableProperty]
    public partial string ResultValue { get; set; } = "";

    public string ResultHeading { get; init; } = "cleaned to the Recycle Bin";

    public string ResultBody { get; init; } =
        "Recover anything from the Recycle Bin until you empty it.";

    [ObservableProperty]
    public partial bool ResultIsPartial { get; set; }

    [ObservableProperty]
    public partial string PartialHeading { get; set; } = "";

    [ObservableProperty]
    public partial string PartialBody { get; set; } = "";

    public ObservableCollection<ProgressSkippedRow> SkippedItems { get; } = new();

    /// <summary>Raised once the job has been marked complete.</summary>
    public event Action? Completed;

    /// <summary>Invoked by <see cref="ClearOnRestart"/>; set by the host.</summary>
    public Action? OnClearOnRestart { get; set; }

    /// <summary>
    /// Runs the steps one after another, easing the bar to each step's share of the work and
    /// counting up on steps that carry a count. <paramref name="work"/> (the real cleanup) kicks
    /// off alongside the first step that reports a count, so the visible process and the actual
    /// work run together rather than back to back.
    /// </summary>
    /// <param name="countTarget">How many items the real cleanup sent to the Recycle Bin — the count-up ceases there; <c>0</c> means the cleanup wasn't counted.</param>
    public async Task RunStepsAsync(int countTarget, Func<Task>? work)
    {
        var total = Steps.Count;
        Func<Task>? pendingWork = work;

        for (var i = 0; i < total; i++)
        {
            var step = Steps[i];
            var started = Environment.TickCount;

            step.State = JobStepState.Running;
            StepLabel = step.Label;

            // The real work starts on the first counted step only. Clearing pendingWork stops
            // later counted steps from starting it a second time.
            if (step.HasCount && pendingWork is { } start)
            {
                // Starting without awaiting lets the count-up animate while the cleanup is still
                // going.
                var running = start();
                pendingWork = null;

                // A target of 0 skips the count-up, but the work is still awaited below.
                if (countTarget > 0)
                    await CountUpAsync(step, countTarget);

                // The step stays Running until the real work finishes, however long that takes
                // after the count-up ends.
                await running;
            }

            // Each step adds an equal share. With 4 steps the bar eases to 25, 50, 75 and 100.
            await AnimatePercentAsync((i + 1) / (double)total * 100);

            // This sets a minimum time on screen for each step, counted from when it started. It
            // covers the count-up, the work and the bar animation, so a fast step still shows long
            // enough to read.
            var minimum = step.HasCount ? 1050 : 850;
            var elapsed = Environment.TickCount - started;
            if (elapsed < minimum)
                await Task.Delay(minimum - elapsed);

            step.State = JobStepState.Done;
        }

        // If no step carries a count, or there are no steps, the work still runs here after the
        // list.
        if (pendingWork is not null)
            await pendingWork();

        StepLabel = "Done";
        await Task.Delay(500);
    }

    /// <summary>
    /// Flips to the finished screen — the steps and bar hide and the result header takes over.
    /// </summary>
    public void Complete()
    {
        IsComplete = true;
        Completed?.Invoke();
    }

    /// <summary>Hands the restart over to the host through <see cref="OnClearOnRestart"/>.</summary>
    public void ClearOnRestart() => OnClearOnRestart?.Invoke();

    // --- Animation ---------------------------------------------------------------------------

    private async Task AnimatePercentAsync(double target)
    {
        var start = Percent;
        const int frames = 18;

        for (var i = 1; i <= frames; i++)
        {
            // This interpolates from wherever the bar currently sits. 18 frames with a 20 ms delay
            // take at least about 360 ms.
            Percent = start + ((target - start) * i / frames);
            PercentText = $"{(int)Math.Round(Percent)}%";
            await Task.Delay(20);
        }
    }

    private static async Task CountUpAsync(JobStepViewModel step, int target)
    {
        var start = Environment.TickCount;

        while (true)
        {
            var progress = Math.Min(1.0, (Environment.TickCount - start) / 820.0);
            // Cosine easing maps progress 0 → 0, 0.5 → 0.5 and 1 → 1, slow at both ends. With a
            // target of 200, about 100 shows halfway through the 820 ms.
            var eased = 0.5 - Math.Cos(progress * Math.PI) / 2;
            var value = (int)Math.Round(target * eased);
            step.CountText = $"{value:N0} of {target:N0}";

            // The break comes after the text is written, so the final frame always shows the exact
            // target.
            if (progress >= 1.0)
                break;

            await Task.Delay(16);
        }
    }
}
