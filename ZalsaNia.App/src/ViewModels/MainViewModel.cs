/*
 * Loads installed desktop programs and Microsoft Store packages into one observable list, exposes
 * it through a filtered view, and routes single, hunted, ticked-batch and forced uninstalls to the
 * matching coordinators. Uninstall flows run inside the shared progress dialog, then review
 * leftovers, record reboot-pending apps, show a result dialog and report telemetry. A successful
 * Store uninstall and each desktop or forced flow that gets past confirmation end by calling
 * LoadAsync, which rebuilds the rows. IsBusy is set only while LoadAsync reads the inventories.
 * Each load cancels the background icon and size fills of the previous load through the shared
 * cancellation source.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using ZalsaNia.Core;
using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Appx;
using ZalsaNia.Core.Removal;
using ZalsaNia.Core.Snapshots;

namespace ZalsaNia.App.ViewModels;

/// <summary>Owns the installed-apps list, the search view, and the uninstall/force commands.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Collaborators set once by the constructor; all are readonly and never replaced.
    /// </summary>
    private readonly ApplicationInventory inventory;
    private readonly IAppxInventory appxInventory;
    private readonly StoreUninstallService storeUninstall;
    private readonly IWindowsAppsDialogs windowsAppsDialogs;
    private readonly InstallSizeCalculator sizeCalculator;
    private readonly IAppIconLoader iconLoader;
    private readonly UninstallCoordinator coordinator;
    private readonly BatchUninstallCoordinator batchCoordinator;
    private readonly ForcedUninstaller forcedUninstaller;
    private readonly BatchForcedUninstallCoordinator batchForcedCoordinator;
    private readonly LeftoverCleanupService leftoverCleanup;
    private readonly RebootResumeService rebootResume;
    private readonly IUninstallDialogs dialogs;
    private readonly IUninstallProgress uninstallProgress;
    private readonly InstallMonitor installMonitor;
    private readonly IMonitorDialogs monitorDialogs;
    private readonly WindowsAppsViewModel windowsApps;
    private readonly BrowserExtensionsViewModel browserExtensions;
    private readonly HunterResolver hunterResolver;
    private readonly IHunterTargeter hunterTargeter;
    private readonly IUpdateService updateService;
    private readonly ZalsaNia.App.Telemetry.IUninstallTelemetry telemetry;
    private readonly IOutsideUninstallMonitor outsideUninstallMonitor;
    /// <summary>
    /// Set when the Extensions tab starts its first load and never cleared, so extensions load only
    /// once per view model, unlike Windows apps which reload on each visit.
    /// </summary>
    private bool _extensionsLoaded;

    /// <summary>
    /// The tab flags and ShowBatchBar are computed from this property, so a tab change must notify
    /// them all; the batch bar hides outside the All tab even with rows still ticked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAllProgramsTab), nameof(IsWindowsAppsTab), nameof(IsExtensionsTab), nameof(ShowBatchBar))]
    public partial ProgramsTab ProgramsTab { get; set; }

    /// <summary>
    /// Only stores the services and seeds state: an empty list, an empty search that lets every row
    /// through the filter, and a default busy caption. Nothing is loaded here; LoadAsync has to run
    /// before the list or the hunt can find any row.
    /// </summary>
    public MainViewModel(
        ApplicationInventory inventory,
        IAppxInventory appxInventory,
        StoreUninstallService storeUninstall,
        IWindowsAppsDialogs windowsAppsDialogs,
        InstallSizeCalculator sizeCalculator,
        IAppIconLoader iconLoader,
        UninstallCoordinator coordinator,
        BatchUninstallCoordinator batchCoordinator,
        ForcedUninstaller forcedUninstaller,
        BatchForcedUninstallCoordinator batchForcedCoordinator,
        LeftoverCleanupService leftoverCleanup,
        RebootResumeService rebootResume,
        IUninstallDialogs dialogs,
        IUninstallProgress uninstallProgress,
        InstallMonitor installMonitor,
        IMonitorDialogs monitorDialogs,
        WindowsAppsViewModel windowsApps,
        BrowserExtensionsViewModel browserExtensions,
        HunterResolver hunterResolver,
        IHunterTargeter hunterTargeter,
        IUpdateService updateService,
        ZalsaNia.App.Telemetry.IUninstallTelemetry telemetry,
        IOutsideUninstallMonitor outsideUninstallMonitor)
    {
        this.inventory = inventory;
        this.appxInventory = appxInventory;
        this.storeUninstall = storeUninstall;
        this.windowsAppsDialogs = windowsAppsDialogs;
        this.sizeCalculator = sizeCalculator;
        this.iconLoader = iconLoader;
        this.coordinator = coordinator;
        this.batchCoordinator = batchCoordinator;
        this.forcedUninstaller = forcedUninstaller;
        this.batchForcedCoordinator = batchForcedCoordinator;
        this.leftoverCleanup = leftoverCleanup;
        this.rebootResume = rebootResume;
        this.dialogs = dialogs;
        this.uninstallProgress = uninstallProgress;
        this.installMonitor = installMonitor;
        this.monitorDialogs = monitorDialogs;
        this.windowsApps = windowsApps;
        this.browserExtensions = browserExtensions;
        this.hunterResolver = hunterResolver;
        this.hunterTargeter = hunterTargeter;
        this.updateService = updateService;
        this.telemetry = telemetry;
        this.outsideUninstallMonitor = outsideUninstallMonitor;
        Apps = new ObservableCollection<InstalledAppViewModel>();
        SearchText = "";
        BusyCaption = "Working…";
    }

    /// <summary>
    /// Hands the update check straight to the update service; no busy check applies.
    /// </summary>
    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        await updateService.CheckForUpdatesAsync();
    }

    /// <summary>Hunt: target a live window and uninstall the program its executable belongs to.</summary>
    [RelayCommand]
    private async Task HuntAsync()
    {
        // Ignored while the list is loading, because the hunt looks the program up in Apps.
        if (IsBusy)
        {
            return;
        }

        // Null when the hunt yields no executable; UninstallResolvedAsync then returns quietly.
        string? exe = await hunterTargeter.CaptureExecutablePathAsync();
        await UninstallResolvedAsync(exe);
    }

    /// <summary>Hunt a shortcut: the shortcut is resolved to its target executable, then handled alike.</summary>
    [RelayCommand]
    private async Task HuntShortcutAsync()
    {
        if (IsBusy)
        {
            return;
        }

        string? exe = await hunterTargeter.CaptureExecutableFromShortcutAsync();
        await UninstallResolvedAsync(exe);
    }

    /// <summary>
    /// Maps the executable to an installed application, then to the row with the same Id in the
    /// current, unfiltered Apps list. A failure at either step shows the same no-match dialog, so a
    /// program the resolver knows but the list does not hold counts as no match.
    /// </summary>
    private async Task UninstallResolvedAsync(string? executablePath)
    {
        if (executablePath is null)
        {
            return; // hunt cancelled / window untargetable
        }

        InstalledApplication? match = hunterResolver.ResolveByExecutablePath(executablePath);
        InstalledAppViewModel? row = match is null
            ? null
            : Apps.FirstOrDefault(a => a.Id == match.Id);
        if (row is null)
        {
            dialogs.ShowHuntNoMatch(executablePath);
            return;
        }

        // Selecting the row first makes the toolbar command target it, so the hunt goes through
        // the normal confirmation and reload in UninstallTargetAsync.
        SelectedApp = row;
        await UninstallCommand.ExecuteAsync(null);
    }

    public WindowsAppsViewModel WindowsApps => windowsApps;

    public BrowserExtensionsViewModel BrowserExtensions => browserExtensions;

    /// <summary>
    /// Raised both from ProgramsTab changes and from NotifyCheckedChanged, since it depends on
    /// both.
    /// </summary>
    public bool ShowBatchBar => HasChecked && IsAllProgramsTab;

    public bool IsAllProgramsTab => ProgramsTab == ProgramsTab.All;

    public bool IsWindowsAppsTab => ProgramsTab == ProgramsTab.WindowsApps;

    public bool IsExtensionsTab => ProgramsTab == ProgramsTab.Extensions;

    [RelayCommand]
    private void SelectAllPrograms()
    {
        ProgramsTab = ProgramsTab.All;
    }

    [RelayCommand]
    private async Task SelectWindowsAppsTab()
    {
        ProgramsTab = ProgramsTab.WindowsApps;
        // Reloaded on each visit, so a Store app removed from the All list is gone here too; a
        // second click while loading does not start another load.
        if (!WindowsApps.LoadCommand.IsRunning)
        {
            await WindowsApps.LoadCommand.ExecuteAsync(null);
        }
    }

    [RelayCommand]
    private async Task SelectExtensionsTab()
    {
        ProgramsTab = ProgramsTab.Extensions;
        // The flag is set before awaiting, so a second click while the first load runs does not
        // start another load.
        if (!_extensionsLoaded)
        {
            _extensionsLoaded = true;
            await BrowserExtensions.LoadCommand.ExecuteAsync(null);
        }
    }

    /// <summary>Raised after a monitored install's before/after diff is saved locally, so the trace list can refresh.</summary>
    public event Action? TraceSaved;

    /// <summary>Bracket a program installation and save a before/after change set.</summary>
    [RelayCommand]
    private async Task MonitorInstallAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // The timestamp is taken when monitoring starts, not when the install finishes, and the
        // label is handed to CompleteAsync.
        string fallbackLabel = $"Monitored install {DateTimeOffset.Now.LocalDateTime:yyyy-MM-dd HH:mm}";
        // The dialog gets both steps: it captures the baseline, and later completes the diff
        // against that same baseline. A null result means no trace was saved, so the list is not
        // refreshed.
        MonitorTraceResult? trace = await monitorDialogs.RunAsync(
            installMonitor.CaptureBaselineAsync,
            (baseline, ct) => installMonitor.CompleteAsync(baseline, fallbackLabel, ct));
        if (trace is not null)
        {
            TraceSaved?.Invoke(); // refresh the trace list with the new local change set
        }
    }

    public ObservableCollection<InstalledAppViewModel> Apps { get; }

    [ObservableProperty]
    public partial string SearchText { get; set; }

    /// <summary>
    /// Re-runs the filter on every edit. Before AppsView is first read the view does not exist and
    /// nothing happens; the view built later reads the current SearchText.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _appsView?.Refresh();

    /// <summary>The live, filterable view the DataGrid binds to.</summary>
    private ICollectionView? _appsView;

    /// <summary>
    /// Built lazily on first read, so the filter is attached only once.
    /// </summary>
    public ICollectionView AppsView => _appsView ??= BuildAppsView();

    private ICollectionView BuildAppsView()
    {
        // WPF's default view is shared by every binding to Apps itself, so the filter set below
        // applies to those bindings too.
        ICollectionView view = CollectionViewSource.GetDefaultView(Apps);
        // A row passes when the search is blank or whitespace, or when its display name or
        // publisher contains the text, case-insensitively. A null publisher never matches. For
        // example, "micro" keeps a row whose publisher is "Microsoft Corporation" even if its name
        // lacks the word.
        view.Filter = item => item is InstalledAppViewModel app
            && (string.IsNullOrWhiteSpace(SearchText)
                || app.DisplayName.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || (app.Publisher?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false));
        return view;
    }

    // ── Batch checkbox selection ───────────────────────────────────────────────────────────

    /// <summary>How many rows are ticked — drives the batch bar and the Uninstall button label.</summary>
    public int CheckedCount => Apps.Count(a => a.IsChecked);

    /// <summary>
    /// Also serves as CanExecute for both ticked-batch commands, which NotifyCheckedChanged
    /// refreshes.
    /// </summary>
    public bool HasChecked => Apps.Any(a => a.IsChecked);

    /// <summary>Bound to the header "select all" checkbox (false when the list is empty).</summary>
    public bool AreAllChecked
    {
        // An empty list reports false, so the header box is not shown ticked with nothing in it.
        get => Apps.Count > 0 && Apps.All(a => a.IsChecked);
        set
        {
            // Each row's reported IsChecked change reaches OnRowPropertyChanged, so the counts and
            // batch commands refresh row by row.
            foreach (InstalledAppViewModel app in Apps)
            {
                app.IsChecked = value;
            }

            // Raised explicitly because an empty list produces no row events, and the header
            // checkbox would otherwise keep the value the user just clicked.
            OnPropertyChanged(nameof(AreAllChecked));
        }
    }

    [RelayCommand]
    private void ClearChecks()
    {
        foreach (InstalledAppViewModel app in Apps)
        {
            app.IsChecked = false;
        }
    }

    /// <summary>
    /// Attached to every row in AddRow; only tick changes matter here.
    /// </summary>
    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InstalledAppViewModel.IsChecked))
        {
            NotifyCheckedChanged();
        }
    }

    /// <summary>
    /// These members are computed from the rows rather than stored, so each must be re-announced by
    /// hand after any tick change and after each load.
    /// </summary>
    private void NotifyCheckedChanged()
    {
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(HasChecked));
        OnPropertyChanged(nameof(ShowBatchBar));
        OnPropertyChanged(nameof(AreAllChecked));
        BatchUninstallCheckedCommand.NotifyCanExecuteChanged();
        BatchForceUninstallCheckedCommand.NotifyCanExecuteChanged();
    }

    private void DetachRows()
    {
        foreach (InstalledAppViewModel app in Apps)
        {
            app.PropertyChanged -= OnRowPropertyChanged; // avoid leaking handlers across reloads
        }
    }

    /// <summary>
    /// Changing the selection re-evaluates whether the toolbar uninstall and force commands are
    /// enabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UninstallCommand))]
    [NotifyCanExecuteChangedFor(nameof(ForceUninstallCommand))]
    public partial InstalledAppViewModel? SelectedApp { get; set; }

    /// <summary>
    /// The toolbar commands and IsEmpty depend on this flag, so each change refreshes them.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UninstallCommand))]
    [NotifyCanExecuteChangedFor(nameof(ForceUninstallCommand))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string BusyCaption { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial string? ErrorMessage { get; set; }

    /// <summary>
    /// The empty-state message shows only when nothing is loading, no error is set, and there are
    /// no rows. Apps changes do not notify this property, so LoadAsync raises it itself.
    /// </summary>
    public bool IsEmpty => !IsBusy && ErrorMessage is null && Apps.Count == 0;

    /// <summary>
    /// Shared by the icon and size fills; each load cancels the previous source and creates a new
    /// one.
    /// </summary>
    private CancellationTokenSource? _sizeFillCts;

    [RelayCommand]
    private async Task LoadAsync()
    {
        // The fills work on snapshots of the old rows, so they are cancelled before the list is
        // rebuilt.
        _sizeFillCts?.Cancel();
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Both reads run on the thread pool, one after the other. ConfigureAwait(true) brings
            // execution back to the UI thread, where the bound Apps collection is changed.
            IReadOnlyList<InstalledApplication> desktop = await Task.Run(inventory.Enumerate).ConfigureAwait(true);
            // ListStorePackages catches its own errors, so a Store failure leaves desktop programs
            // shown, while a desktop enumeration failure lands in the catch below.
            IReadOnlyList<AppxPackage> store = await Task.Run(ListStorePackages).ConfigureAwait(true);

            // The old rows are detached and replaced only after both reads have returned.
            DetachRows();
            Apps.Clear();
            foreach (InstalledApplication model in desktop)
            {
                AddRow(new InstalledAppViewModel(model));
            }

            // Merge in Microsoft Store apps not already represented by a registry entry.
            HashSet<string> known = desktop.Select(a => a.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A package is skipped when a desktop entry's Id equals its full name or its family
            // name, ignoring case. For example, a registry entry whose Id equals a package's
            // family name hides that package here.
            foreach (AppxPackage package in store)
            {
                if (!known.Contains(package.FullName) && !known.Contains(package.FamilyName))
                {
                    AddRow(new InstalledAppViewModel(package));
                }
            }
        }
        catch (Exception ex)
        {
            // On failure the list is emptied and the error is set, so IsEmpty stays false and the
            // error shows instead of the empty state.
            DetachRows();
            Apps.Clear();
            ErrorMessage = "Could not read installed applications: " + ex.Message;
        }
        finally
        {
            // Runs on success and on failure alike, so the busy state is always cleared and the
            // tick-derived members match the new rows.
            IsBusy = false;
            OnPropertyChanged(nameof(IsEmpty));
            NotifyCheckedChanged();
        }

        // The fills start even after a failed load; on an empty list they find nothing pending and
        // end at once. The tasks are stored rather than awaited.
        _sizeFillCts = new CancellationTokenSource();
        SizeFillTask = FillMissingSizesAsync(_sizeFillCts.Token);
        IconFillTask = FillIconsAsync(_sizeFillCts.Token);
    }

    /// <summary>
    /// Every row must be added through here, so that DetachRows removes exactly the handlers added.
    /// </summary>
    private void AddRow(InstalledAppViewModel row)
    {
        row.PropertyChanged += OnRowPropertyChanged;
        Apps.Add(row);
    }

    /// <summary>
    /// Returns an empty list on any failure, logging a warning, so the merge step simply adds no
    /// Store rows.
    /// </summary>
    private IReadOnlyList<AppxPackage> ListStorePackages()
    {
        try
        {
            return appxInventory.List();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not list Microsoft Store packages; showing desktop programs only");
            return Array.Empty<AppxPackage>();
        }
    }

    /// <summary>Progressively resolve each app's real icon off the UI thread, updating rows as icons arrive.</summary>
    public Task? IconFillTask { get; private set; }

    /// <summary>
    /// Loads icons one row at a time on the thread pool and applies each on the UI thread as it
    /// arrives. Cancellation is checked between rows, and cancelled work ends the loop quietly.
    /// Other exceptions from the loader are not caught here, so they end the loop and surface
    /// through IconFillTask.
    /// </summary>
    private async Task FillIconsAsync(CancellationToken ct)
    {
        // Real icons only for the rows that still show the placeholder.
        var pending = Apps.Where(row => row.NeedsIcon).ToList();
        foreach (InstalledAppViewModel row in pending)
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // A null icon leaves the placeholder in place.
                ImageSource? icon = await Task.Run(() => iconLoader.Load(row.IconSource), ct).ConfigureAwait(true);
                if (icon is not null)
                {
                    row.ApplyIcon(icon);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>Fill in the on-disk size for the apps that didn't report one, off the UI thread. Cancelled
    /// on reload.</summary>
    public Task? SizeFillTask { get; private set; }

    /// <summary>
    /// Same row-by-row pattern as the icon fill, but a failure measuring one app is logged at debug
    /// level and the loop moves on to the next row.
    /// </summary>
    private async Task FillMissingSizesAsync(CancellationToken ct)
    {
        var pending = Apps.Where(row => row.NeedsSizeFromDisk).ToList();
        foreach (InstalledAppViewModel row in pending)
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }

            try
            {
                long? size = await Task.Run(() => sizeCalculator.TryComputeSize(row.Model), ct).ConfigureAwait(true);
                // Null means the size could not be measured, and the row is left unchanged.
                if (size is { } bytes)
                {
                    row.ApplySize(bytes);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not measure the on-disk size of {App}", row.Model.DisplayName);
            }
        }
    }

    /// <summary>
    /// A null row is ignored, so the current selection is kept.
    /// </summary>
    [RelayCommand]
    private void ShowDetails(InstalledAppViewModel? row)
    {
        if (row is not null)
        {
            SelectedApp = row;
        }
    }

    /// <summary>
    /// Toolbar command: acts on SelectedApp and is enabled through CanUninstall.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUninstall))]
    private Task UninstallAsync() => UninstallTargetAsync(SelectedApp);

    /// <summary>
    /// Row command: acts on the row passed in, whatever is selected.
    /// </summary>
    [RelayCommand]
    private Task UninstallApp(InstalledAppViewModel? row) => UninstallTargetAsync(row);

    /// <summary>
    /// Uninstall <paramref name="target"/>. Desktop apps go through uninstall → review → quarantine;
    /// Microsoft Store apps use the Store uninstall service.
    /// </summary>
    private async Task UninstallTargetAsync(InstalledAppViewModel? target)
    {
        // The row command and the hunt reach here without CanExecute, so CanRemove is checked here.
        if (target is null || IsBusy || !target.CanRemove)
        {
            return;
        }

        // Store apps get no confirmation here, and the list reloads only when the Store service
        // reports success.
        if (target.IsStoreApp)
        {
            SelectedApp = target;
            if (await storeUninstall.UninstallAsync(target.Package!))
            {
                await LoadAsync(); // refresh so the removed app leaves the list
            }
            return;
        }

        // Desktop apps are confirmed before the selection changes; declining leaves everything as
        // it was.
        if (!await dialogs.ConfirmAsync(target.Model))
        {
            return;
        }

        SelectedApp = target;
        // The list reloads after the run whatever its outcome.
        await UninstallOneAsync(target.Model);
        await LoadAsync();
    }

    /// <summary>
    /// The outside-uninstall monitor stays paused until the method ends, covering the leftover
    /// review and the telemetry too. The run id is pushed onto Serilog's log context for the same
    /// span, and the same id goes into the telemetry record.
    /// </summary>
    private async Task UninstallOneAsync(InstalledApplication model)
    {
        using IDisposable runScope = outsideUninstallMonitor.Pause();
        Guid runId = Guid.NewGuid();
        using IDisposable runCorrelation = Serilog.Context.LogContext.PushProperty(ZalsaNia.App.Telemetry.RunLogBuffer.RunIdProperty, runId);
        Stopwatch stopwatch = Stopwatch.StartNew();
        // The native uninstall flow runs inside the non-forced progress dialog.
        UninstallFlowResult result = await uninstallProgress.RunAsync(
            model.DisplayName,
            forced: false,
            () => coordinator.RunAsync(model));
        LogVerification(model, result);
        if (result.Status == UninstallFlowStatus.RebootRequired)
        {
            // The app is recorded for resumption after a restart, and the leftover review still
            // runs.
            await rebootResume.RecordAsync([model]);
        }

        // Leftovers are reviewed after every outcome. A null report is not treated as a rollback.
        UninstallReport? report = await ReviewAndQuarantineAsync(result.Leftovers);
        stopwatch.Stop();
        dialogs.ShowResult(result, report);
        // A rollback happens only when a report exists and failed; it then replaces the flow
        // status as the telemetry outcome.
        bool rolledBack = report is not null && !report.Succeeded;
        string telemetryOutcome = rolledBack ? "rolledBack" : ZalsaNia.App.Telemetry.TelemetryOutcome.From(result.Status);
        // The verification fields are null when no re-checks ran, so a zero count is not reported
        // as a measured wait.
        telemetry.Report(ZalsaNia.App.Telemetry.UninstallTelemetryRecord.For(ZalsaNia.App.Telemetry.UninstallActionKind.Native, telemetryOutcome, model, runId) with
        {
            DurationMs = (int)stopwatch.ElapsedMilliseconds,
            LeftoverCount = result.Leftovers.Actions.Length,
            QuarantinedCount = report?.Removed.Length ?? 0,
            RestorePointCreated = result.RestorePoint.Created,
            VerificationChecks = result.Verification.Checks > 0 ? result.Verification.Checks : null,
            NativeExitCode = result.NativeResult.ExitCode,
            VerificationWaitMs = result.Verification.Checks > 0 ? (int)result.Verification.Waited.TotalMilliseconds : null,
            FailedStep = rolledBack ? "quarantine" : null,
            ErrorType = rolledBack ? "QuarantineRollback" : null,
            ErrorSummary = rolledBack ? report!.FailureReason : null,
        });
    }

    private static void LogVerification(InstalledApplication model, UninstallFlowResult result)
    {
        // Only a delayed success and a StillPresent result are logged here; other statuses log
        // nothing.
        if (result.Status == UninstallFlowStatus.Removed && result.Verification.ConfirmedAfterRetry)
        {
            Log.Information(
                "Uninstall of {App} verified removed after {Checks} checks over {WaitMs}ms — the uninstaller exited but removal completed asynchronously (re-check confirmed it gone)",
                model.DisplayName,
                result.Verification.Checks,
                (int)result.Verification.Waited.TotalMilliseconds);
            return;
        }

        if (result.Status == UninstallFlowStatus.StillPresent)
        {
            Log.Warning(
                "Uninstall of {App} still present after {Checks} checks over {WaitMs}ms — the uninstaller exited (exit code {ExitCode}) but the app remains registered",
                model.DisplayName,
                result.Verification.Checks,
                (int)result.Verification.Waited.TotalMilliseconds,
                result.NativeResult.ExitCode);
        }
    }

    /// <summary>
    /// Uninstall every selected app. The selection parameter is supplied by the DataGrid as <see cref="System.Collections.IList"/>.
    /// </summary>
    [RelayCommand]
    private Task BatchUninstallAsync(System.Collections.IList? selected)
    {
        // Entries that are not rows, or cannot be removed, are dropped. A null selection gives an
        // empty list, which RunBatchAsync ignores.
        List<InstalledAppViewModel> rows = selected?.OfType<InstalledAppViewModel>().Where(row => row.CanRemove).ToList() ?? new();
        return RunBatchAsync(rows);
    }

    [RelayCommand(CanExecute = nameof(HasChecked))]
    private Task BatchUninstallCheckedAsync() =>
        RunBatchAsync(Apps.Where(row => row.IsChecked && row.CanRemove).ToList());

    private async Task RunBatchAsync(List<InstalledAppViewModel> rows)
    {
        // Nothing runs while loading or when no eligible row remains.
        if (IsBusy || rows.Count == 0)
        {
            return;
        }

        // A single row uses the per-app path, with its own Store or desktop handling and
        // confirmation.
        if (rows.Count == 1)
        {
            await UninstallTargetAsync(rows[0]);
            return;
        }

        var storePackages = rows.Where(r => r.IsStoreApp).Select(r => r.Package!).ToList();
        var apps = rows.Where(r => !r.IsStoreApp).Select(r => r.Model!).ToList();
        // One confirmation covers both the Store packages and the desktop programs.
        if (!await dialogs.ConfirmBatchAsync(rows.Select(r => r.Model!).ToList()))
        {
            return;
        }

        // Microsoft Store apps are removed here, before the desktop batch.
        if (storePackages.Count > 0)
        {
            (int okStore, int failedStore) = await uninstallProgress.RunAsync(
                $"{storePackages.Count} Windows apps", forced: false,
                () => storeUninstall.UninstallManyAsync(storePackages));
            // Store results are shown on their own, before the desktop batch starts.
            windowsAppsDialogs.ShowBatchResult(okStore, failedStore);
        }

        // With only Store apps chosen, the list reloads and the desktop batch is skipped.
        if (apps.Count == 0)
        {
            await LoadAsync();
            return;
        }

        BatchUninstallResult result;
        // Unlike the single flow, the monitor is paused only while the batch runs, not during the
        // result dialog or telemetry.
        using (outsideUninstallMonitor.Pause())
        {
            result = await uninstallProgress.RunAsync(
                $"{apps.Count} programs",
                forced: false,
                () => batchCoordinator.RunAsync(apps));
        }

        // Record the apps whose removal finishes after a restart, so it can be resumed then.
        List<InstalledApplication> rebootPendingApps = result.Items
            .Where(item => item.Status == UninstallFlowStatus.RebootRequired)
            .Select(item => item.Application)
            .ToList();
        // Called even when the list is empty.
        await rebootResume.RecordAsync(rebootPendingApps);

        dialogs.ShowBatchResult(result);
        // One telemetry record per item, each with a new run id that is not pushed to the log
        // context.
        foreach (BatchUninstallItem item in result.Items)
        {
            telemetry.Report(ZalsaNia.App.Telemetry.UninstallTelemetryRecord.For(ZalsaNia.App.Telemetry.UninstallActionKind.Batch, ZalsaNia.App.Telemetry.TelemetryOutcome.From(item.Status), item.Application, Guid.NewGuid()) with
            {
                QuarantinedCount = item.QuarantinedCount,
                BatchSize = result.Total,
                UploadFailureLog = false,
            });
        }

        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(CanForceUninstall))]
    private Task ForceUninstallAsync() => ForceUninstallTargetAsync(SelectedApp);

    [RelayCommand]
    private Task ForceUninstallApp(InstalledAppViewModel? row) => ForceUninstallTargetAsync(row);

    /// <summary>Always-confirmed force uninstall.</summary>
    private async Task ForceUninstallTargetAsync(InstalledAppViewModel? target)
    {
        // The conditions are checked in order, so the confirmation appears only for an eligible
        // target while the list is not loading.
        if (target is null || IsBusy || !target.CanForceUninstall || !await dialogs.ConfirmForceAsync(target.Model))
        {
            return;
        }

        SelectedApp = target;
        await ForceUninstallOneAsync(target.Model);
        await LoadAsync();
    }

    private async Task ForceUninstallOneAsync(InstalledApplication model)
    {
        using IDisposable runScope = outsideUninstallMonitor.Pause();
        Guid runId = Guid.NewGuid();
        using IDisposable runCorrelation = Serilog.Context.LogContext.PushProperty(ZalsaNia.App.Telemetry.RunLogBuffer.RunIdProperty, runId);
        Stopwatch stopwatch = Stopwatch.StartNew();
        // No native uninstaller runs here. The removal plan is built on the thread pool inside the
        // forced progress dialog and then goes through the same leftover review.
        RemovalPlan plan = await uninstallProgress.RunAsync(
            model.DisplayName, forced: true,
            () => Task.Run(() => forcedUninstaller.BuildPlan(model)));
        UninstallReport? report = await ReviewAndQuarantineAsync(plan);
        stopwatch.Stop();
        dialogs.ShowForceResult(model, report);
        // A null report counts as cancelled, a succeeded report as removed, and any other report
        // as rolled back. The error fields below are filled only for a rollback.
        string telemetryOutcome = report is null ? "cancelled" : report.Succeeded ? "removed" : "rolledBack";
        telemetry.Report(ZalsaNia.App.Telemetry.UninstallTelemetryRecord.For(ZalsaNia.App.Telemetry.UninstallActionKind.Forced, telemetryOutcome, model, runId) with
        {
            DurationMs = (int)stopwatch.ElapsedMilliseconds,
            LeftoverCount = plan.Actions.Length,
            QuarantinedCount = report?.Removed.Length ?? 0,
            FailedStep = telemetryOutcome == "rolledBack" ? "quarantine" : null,
            ErrorType = telemetryOutcome == "rolledBack" ? "QuarantineRollback" : null,
            ErrorSummary = telemetryOutcome == "rolledBack" ? report!.FailureReason : null,
        });
    }

    /// <summary>Force-uninstall every ticked app.</summary>
    [RelayCommand(CanExecute = nameof(HasChecked))]
    private async Task BatchForceUninstallCheckedAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Only ticked rows that allow a force uninstall are included; if none remain, nothing
        // happens.
        var apps = Apps.Where(row => row.IsChecked && row.CanForceUninstall).Select(row => row.Model!).ToList();
        if (apps.Count == 0)
        {
            return;
        }

        // A single app goes through the per-app force flow.
        if (apps.Count == 1)
        {
            // One app gets the single-app confirmation, not the batch one.
            if (!await dialogs.ConfirmForceAsync(apps[0]))
            {
                return;
            }

            await ForceUninstallOneAsync(apps[0]);
            await LoadAsync();
            return;
        }

        if (!await dialogs.ConfirmForceBatchAsync(apps))
        {
            return;
        }

        BatchForcedUninstallResult result;
        using (outsideUninstallMonitor.Pause())
        {
            // The coordinator is started on the thread pool inside the forced progress dialog,
            // with the monitor paused only for that run.
            result = await uninstallProgress.RunAsync(
                $"{apps.Count} programs",
                forced: true,
                () => Task.Run(() => batchForcedCoordinator.RunAsync(apps)));
        }

        dialogs.ShowForceBatchResult(result);
        foreach (BatchForcedUninstallItem item in result.Items)
        {
            // Each item's outcome comes from its Succeeded flag alone, so it is either removed or
            // rolled back.
            telemetry.Report(ZalsaNia.App.Telemetry.UninstallTelemetryRecord.For(ZalsaNia.App.Telemetry.UninstallActionKind.Forced, item.Succeeded ? "removed" : "rolledBack", item.Application, Guid.NewGuid()) with
            {
                QuarantinedCount = item.QuarantinedCount,
                BatchSize = result.AppCount,
                UploadFailureLog = false,
            });
        }
        await LoadAsync();
    }

    /// <summary>
    /// Both single-app flows send their plan through the same leftover review and quarantine.
    /// </summary>
    private Task<UninstallReport?> ReviewAndQuarantineAsync(RemovalPlan plan)
        => leftoverCleanup.ReviewAndQuarantineAsync(plan);

    /// <summary>
    /// Enabled only when a removable row is selected and no load is running; with no selection it
    /// is false.
    /// </summary>
    private bool CanUninstall => SelectedApp is { CanRemove: true } && !IsBusy;
    private bool CanForceUninstall => SelectedApp is { CanForceUninstall: true } && !IsBusy;
}
