using System.Windows;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core;
using ZalsaNia.Core.Junk;

namespace ZalsaNia.App;

/// <summary>
/// Shows the shared progress screen (<see cref="JobProgressWindow"/> over a
/// <see cref="JobProgressViewModel"/>) while a job's work runs, and hands the work's result back.
/// The window is modal, so the screen behind it cannot start a second job meanwhile. Uninstall and
/// quarantine runs close it when the work ends, since their callers show a result dialog of their
/// own; cleaning and emptying runs end on the finished screen, which the user closes.
/// </summary>
public sealed class JobProgressHost : IUninstallProgress, IQuarantineProgress, IJunkProgress, IRecycleProgress, IEmptyProgress
{
    public Task<T> RunAsync<T>(string appName, bool forced, Func<Task<T>> work)
    {
        var progress = forced
            ? new JobProgressViewModel($"Force uninstalling {appName}",
                "This can take a minute or two: ZalsaNia searches the disk and the registry for everything that belongs to it.",
                Icons.Zap, [CountedStep($"Finding what belongs to {appName}")])
            : new JobProgressViewModel($"Uninstalling {appName}",
                "If the program's own uninstaller opens a window, answer its questions there.",
                Icons.Programs, [CountedStep($"Removing {appName}")]);
        return ShowAsync(progress, 0, work, closeWhenDone: true, finish: null);
    }

    public Task<UninstallReport> RunAsync(int itemCount, Func<Task<UninstallReport>> work)
    {
        var progress = new JobProgressViewModel("Moving to Quarantine",
            "Everything moved can be restored from Quarantine.",
            Icons.Quarantine, [CountedStep($"Quarantining {Items(itemCount)}")]);
        return ShowAsync(progress, itemCount, work, closeWhenDone: true, finish: null);
    }

    public Task<JunkCleanResult> RunAsync(int itemCount, Func<Task<JunkCleanResult>> work)
    {
        var progress = new JobProgressViewModel("Cleaning junk files",
            "Files in use are skipped and left in place.",
            Icons.Cleanup, [CountedStep($"Sending {Items(itemCount)} to the Recycle Bin")]);
        return ShowAsync(progress, itemCount, work, closeWhenDone: false, (vm, result) =>
        {
            vm.ResultValue = ByteSizeFormatter.Format(result.ReclaimedBytes);
            if (result.Skipped.Length > 0)
            {
                vm.ResultIsPartial = true;
                vm.PartialHeading = $"{Items(result.Skipped.Length)} skipped";
                vm.PartialBody = "These could not be moved to the Recycle Bin and were left where they are.";
                foreach (var skipped in result.Skipped)
                {
                    vm.SkippedItems.Add(new ProgressSkippedRow(skipped.Path, skipped.SizeBytes, skipped.Reason));
                }
            }
        });
    }

    public async Task RunAsync(int itemCount, Func<Task<long>> work)
    {
        var progress = new JobProgressViewModel("Cleaning to the Recycle Bin",
            "Nothing is deleted for good until you empty the Recycle Bin.",
            Icons.Cleanup, [CountedStep($"Sending {Items(itemCount)} to the Recycle Bin")]);
        await ShowAsync(progress, itemCount, work, closeWhenDone: false,
            (vm, bytes) => vm.ResultValue = ByteSizeFormatter.Format(bytes)).ConfigureAwait(true);
    }

    /// <summary>
    /// The work returns the bytes it freed, which the quarantine cannot know, so the finished screen
    /// shows the item count and the caller's own completion line.
    /// </summary>
    public async Task RunAsync(EmptyProgressCopy copy, int itemCount, Func<Task<long>> work)
    {
        var (title, subtitle, completion) = copy;
        var progress = new JobProgressViewModel(title, subtitle, Icons.Alert,
            [CountedStep($"Deleting {Items(itemCount)} for good")])
        {
            ResultHeading = itemCount == 1 ? "item deleted" : "items deleted",
            ResultBody = completion,
        };
        await ShowAsync(progress, itemCount, work, closeWhenDone: false,
            (vm, _) => vm.ResultValue = itemCount.ToString("N0")).ConfigureAwait(true);
    }

    /// <summary>
    /// The step that carries the work: <see cref="JobProgressViewModel.RunStepsAsync"/> starts the
    /// work on the first counted step and keeps that step running until the work ends.
    /// </summary>
    private static JobStepViewModel CountedStep(string label) => new(label) { HasCount = true };

    private static string Items(int count) => $"{count:N0} item{(count == 1 ? "" : "s")}";

    private static async Task<T> ShowAsync<T>(
        JobProgressViewModel progress, int countTarget, Func<Task<T>> work, bool closeWhenDone,
        Action<JobProgressViewModel, T>? finish)
    {
        var window = new JobProgressWindow { DataContext = progress, Owner = Application.Current?.MainWindow };
        var closed = false;
        var running = true;
        window.Closed += (_, _) => closed = true;
        // Closed while the job runs, the window would free the screen behind it for a second job.
        window.Closing += (_, e) => e.Cancel = running;

        Task<T>? job = null;
        // The work starts once the window is up. ShowDialog keeps the UI responsive underneath
        // and returns when the window closes: by this host when the job ends, or by the user.
        window.Loaded += (_, _) => job = RunJobAsync();
        window.ShowDialog();
        return await job!.ConfigureAwait(true);

        async Task<T> RunJobAsync()
        {
            var result = default(T)!;
            try
            {
                await progress.RunStepsAsync(countTarget, async () => result = await work().ConfigureAwait(true)).ConfigureAwait(true);
            }
            catch
            {
                // A failed job has no finished screen; the caller gets the exception.
                running = false;
                if (!closed) window.Close();
                throw;
            }

            running = false;
            if (closeWhenDone)
            {
                if (!closed) window.Close();
            }
            else
            {
                finish?.Invoke(progress, result);
                progress.Complete();
            }

            return result;
        }
    }
}
