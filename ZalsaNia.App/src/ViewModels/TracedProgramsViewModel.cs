using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Removal;

namespace ZalsaNia.App.ViewModels;

/// <summary>Backs the "Traced programs" tab: every profile the user has captured.</summary>
public sealed partial class TracedProgramsViewModel : ObservableObject
{
    private readonly ISnapshotStore _store;
    private readonly TraceUninstaller _uninstaller;
    private readonly ITracedProgramDialogs _dialogs;
    private readonly Core.Traces.TraceSerializer _serializer;
    private readonly ITraceFileService _fileService;
    private readonly ITraceArchiveDialogs _archiveDialogs;
    private readonly IQuarantineProgress _quarantineProgress;
    private readonly IOutsideUninstallMonitor _outsideUninstallMonitor;
    private readonly ApplicationInventory? _inventory;
    private readonly IAppIconLoader? _iconLoader;

    public TracedProgramsViewModel(
        ISnapshotStore store,
        TraceUninstaller uninstaller,
        ITracedProgramDialogs dialogs,
        Core.Traces.TraceSerializer serializer,
        ITraceFileService fileService,
        ITraceArchiveDialogs archiveDialogs,
        IQuarantineProgress quarantineProgress,
        IOutsideUninstallMonitor outsideUninstallMonitor,
        ApplicationInventory? inventory = null,
        IAppIconLoader? iconLoader = null)
    {
        _store = store;
        _uninstaller = uninstaller;
        _dialogs = dialogs;
        _serializer = serializer;
        _fileService = fileService;
        _archiveDialogs = archiveDialogs;
        _quarantineProgress = quarantineProgress;
        _outsideUninstallMonitor = outsideUninstallMonitor;
        _inventory = inventory;
        _iconLoader = iconLoader;
        Items = [];
    }

    public ObservableCollection<TracedProgramViewModel> Items { get; }

    /// <summary>Distinct from <see cref="ErrorMessage"/> so the empty state can reassure "nothing's broken".</summary>
    public bool IsEmpty => !IsBusy && Items.Count == 0 && ErrorMessage is null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isBusy;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    private string? _errorMessage;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The store is read on a pool thread; ConfigureAwait(true) returns here so Items, an
            // ObservableCollection bound to the view, is only touched on the UI thread.
            var infos = await Task.Run(() => _store.ListAsync()).ConfigureAwait(true);
            Items.Clear();
            foreach (var info in infos)
            {
                Items.Add(new TracedProgramViewModel(info));
            }

            // An empty list is a result, not a failure.
            ErrorMessage = null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not read the monitored-installs database");
            Items.Clear();
            ErrorMessage = "Monitored installs couldn’t be loaded — the local trace database is "
                    + "unreadable. Restarting ZalsaNia usually repairs it.";
        }
        finally
        {
            IsBusy = false;
            // IsEmpty also depends on Items.Count, and the collection's own changes do not raise
            // IsEmpty, so it is raised once more after the reload.
            OnPropertyChanged(nameof(IsEmpty));
        }

        // Resolve icons in the background, per app — each one lands as soon as it is ready, and a
        // row that never resolves simply keeps its glyph. The task is kept so it can be awaited.
        IconFillTask = FillIconsAsync();
    }

    /// <summary>
    /// The background icon resolution started by the last <see cref="Items"/> load — exposed so a
    /// caller (and the tests) can await it rather than polling.
    /// </summary>
    public Task IconFillTask { get; private set; }

    /// <summary>
    /// Resolves and applies an icon to each traced program, off the UI thread. The inventory is
    /// (re)enumerated here rather than reusing the cached store entry, so a program that is no
    /// longer installed simply keeps its fallback glyph.
    /// </summary>
    private async Task FillIconsAsync()
    {
        // Both dependencies are optional, so without them every row keeps its glyph; an empty list
        // needs no inventory scan.
        if (_inventory is null || _iconLoader is null || Items.Count == 0)
        {
            return;
        }

        // Installed apps are grouped by display name, ignoring case, and the first entry of each
        // group wins, so two installs sharing a name both map to one icon source.
        var sources = await Task.Run(() =>
            _inventory.Enumerate()
                      .GroupBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase)
                      .ToDictionary(g => g.Key, g => AppIconSource.For(g.First()), StringComparer.OrdinalIgnoreCase))
            .ConfigureAwait(true);

        // A copy is walked, since a reload may clear Items while an icon is loading.
        foreach (var item in Items.ToList())
        {
            // Rows are matched to installed apps by Label alone; a row with no match, or a match
            // with no icon source, keeps its glyph.
            if (!sources.TryGetValue(item.Label, out var source) || source is null)
            {
                continue;
            }

            // Each icon is loaded off the UI thread but applied back on it, one row at a time, so
            // icons appear in list order as each finishes.
            var icon = await Task.Run(() => _iconLoader.Load(source)).ConfigureAwait(true);
            if (icon is not null)
            {
                item.ApplyIcon(icon);
            }
        }
    }

    /// <summary>
    /// Builds a quarantine plan for one traced program and runs it through the shared two-step
    /// review. On success the database entry goes too; on refusal/error the profile is kept.
    /// </summary>
    [RelayCommand]
    private async Task RemoveAsync(TracedProgramViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // No plan, or a plan with no actions, ends here without a dialog and leaves the profile in
        // place.
        var plan = await _uninstaller.BuildPlanAsync(item.Id, item.Label).ConfigureAwait(true);
        if (plan is null || plan.Actions.Length == 0)
        {
            return;
        }

        if (!await _dialogs.ConfirmRemoveAsync(plan.Actions))
        {
            return;
        }

        // Only auto-removable actions count toward the determinate "n of m" quarantine progress.
        var autoCount = plan.Actions.Count(a => a.IsAutoRemovable);
        // The progress total counts only auto-removable actions, while QuarantineAsync receives
        // the whole plan. The monitor is paused, as for every removal, so the program's own
        // removal is not reported as one made outside ZalsaNia.
        UninstallReport report;
        using (_outsideUninstallMonitor.Pause())
        {
            report = await _quarantineProgress.RunAsync(
                    autoCount,
                    () => _uninstaller.QuarantineAsync(plan)).ConfigureAwait(true);
        }
        // The profile is deleted only when quarantine succeeded, so a failed or partial run can be
        // retried from the same trace.
        if (report.Succeeded)
        {
            await _store.DeleteAsync(item.Id).ConfigureAwait(true);
        }

        _dialogs.ShowResult(report);
        // The list is reloaded whatever the outcome, so it matches the store after a delete.
        await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>Deletes a traced program's profile without touching system files.</summary>
    [RelayCommand]
    private async Task ForgetAsync(TracedProgramViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The finally clears the busy flag even if the delete throws; in that case the reload
            // below is skipped.
            await _store.DeleteAsync(item.Id).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }

        await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Writes a profile out as a portable <c>.zttrace</c> archive.
    /// </summary>
    [RelayCommand]
    private async Task ExportAsync(TracedProgramViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // A profile that is gone from the store by now exports nothing and shows no dialog.
        var footprint = await _store.GetAsync(item.Id).ConfigureAwait(true);
        if (footprint is null)
        {
            return;
        }

        var path = await _archiveDialogs.PromptExportPathAsync(SuggestedFileName(item.Label))
            .ConfigureAwait(true);
        // A null path means the save dialog was cancelled.
        if (path is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _fileService.WriteTextAsync(path, _serializer.Serialize(item.Label, footprint))
                .ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }

        _archiveDialogs.ShowExportResult(item.Label, path);
    }

    /// <summary>
    /// Re-reads a profile from a <c>.zttrace</c> file and stores it as a new local traced program.
    /// A file that cannot be read back as a trace imports <b>nothing</b>.
    /// </summary>
    [RelayCommand]
    private async Task ImportAsync()
    {
        var path = await _archiveDialogs.PromptImportPathAsync().ConfigureAwait(true);
        if (path is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // TryDeserialize returning null is the only "unreadable" signal here; the store is
            // untouched in that case, so a bad file imports nothing.
            var document = _serializer.TryDeserialize(await _fileService.ReadTextAsync(path).ConfigureAwait(true));
            if (document is null)
            {
                _archiveDialogs.ShowImportError();
                // This return skips the reload, which is not needed because nothing changed.
                return;
            }

            await _store.SaveAsync(document.Footprint, document.Label).ConfigureAwait(true);
            // The count shown is registry entries plus file-system entries, the same sum each row
            // shows as ChangeCount.
            _archiveDialogs.ShowImportResult(
                document.Label,
                document.Footprint.RegistryEntries.Length + document.Footprint.FileSystemEntries.Length);
        }
        finally
        {
            IsBusy = false;
        }

        await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// A safe default file name for an export.
    /// </summary>
    private static string SuggestedFileName(string label)
    {
        // Every character that is invalid in a file name becomes '_' and the result is trimmed;
        // "A/B " gives "A_B.zttrace".
        var stem = string.Concat(label.Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        // A label that is empty or only whitespace falls back to "trace.zttrace".
        return (string.IsNullOrEmpty(stem) ? "trace" : stem) + ".zttrace";
    }
}
