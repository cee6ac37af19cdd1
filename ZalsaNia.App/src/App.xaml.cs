using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Interop;
using Serilog;
using ZalsaNia.App.Config;
using ZalsaNia.App.Detection;
using ZalsaNia.App.Telemetry;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Appx;
using ZalsaNia.Core.Autoruns;
using ZalsaNia.Core.BrowserExtensions;
using ZalsaNia.Core.Detection;
using ZalsaNia.Core.DevTools;
using ZalsaNia.Core.History;
using ZalsaNia.Core.Junk;
using ZalsaNia.Core.Mru;
using ZalsaNia.Core.Quarantine;
using ZalsaNia.Core.Removal;
using ZalsaNia.Core.Snapshots;
using ZalsaNia.Core.Traces;
using ZalsaNia.Core.Updates;
using ZalsaNia.Core.Workspaces;
using ZalsaNia.Data;
using ZalsaNia.Platform.Windows;

namespace ZalsaNia.App;

/// <summary>
/// The program's entry point. There is no StartupUri: start-up decides in code what to build and
/// which window, if any, to open. OnStartup is the composition root: every real class is created
/// here by hand and handed on, and everything the program keeps lives in %LOCALAPPDATA%\ZalsaNia.
/// </summary>
public partial class App : Application
{
    /// <summary>One client for config, update, crash and telemetry traffic.</summary>
    private readonly HttpClient _http = new();
    private JsonAppSettings? _settings;
    private MainWindow? _window;
    private TrayIcon? _tray;
    private OutsideUninstallMonitor? _monitor;
    private IToastService? _toasts;
    private bool _exiting;

    /// <summary>
    /// <c>--resume</c> (the RunOnce entry IResumeScheduler writes) or <c>--tray</c> (the logon task);
    /// anything else is a normal start.
    /// </summary>
    private static AppLaunchMode LaunchModeFrom(IReadOnlyList<string> args) =>
        args.Contains("--resume", StringComparer.OrdinalIgnoreCase) ? AppLaunchMode.Resume
        : args.Contains("--tray", StringComparer.OrdinalIgnoreCase) ? AppLaunchMode.Tray
        : AppLaunchMode.Normal;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            await StartAsync(e);
        }
        catch (Exception ex)
        {
            // With no window or tray icon the program would stay alive unseen, so a failed start ends it.
            Log.Fatal(ex, "ZalsaNia could not start");
            MessageBox.Show(ex.Message, "ZalsaNia could not start", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private async Task StartAsync(StartupEventArgs e)
    {
        // The tray keeps the program alive with no window open, so it ends only through ExitProgram.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        AppLaunchMode mode = LaunchModeFrom(e.Args);
        // Before any window: the windows look up the theme's styles when they load.
        var theme = new ThemeService();

        string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalsaNia");
        Directory.CreateDirectory(dataDir);
        Version version = typeof(App).Assembly.GetName().Version ?? new Version(1, 0);
        string versionText = version.ToString();

        // The run log must see RunId pushed through LogContext, hence FromLogContext.
        var recentLog = new RecentLogBuffer();
        var runLog = new RunLogBuffer();
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.FromLogContext()
            .WriteTo.Sink(recentLog)
            .WriteTo.Sink(runLog)
            .CreateLogger();
        Log.Information("ZalsaNia {Version} starting ({Mode})", versionText, mode);

        var telemetryContext = new TelemetryContext(dataDir);
        var crashSpool = new CrashSpool(Path.Combine(dataDir, "crashes"));
        new CrashManager(new CrashReporter(telemetryContext, crashSpool, recentLog, versionText))
            .Install(this, ex => _toasts?.Show("Something went wrong", ex.Message, ToastKind.Warning));
        // Reports spooled by an earlier crash go out now, off the start's path.
        _ = new CrashReportUploader(_http, telemetryContext, crashSpool).FlushAsync();

        var config = new ConfigService(
            EmbeddedDefaultConfig.Load(),
            new JsonConfigStore(Path.Combine(dataDir, "config-cache.json")),
            new HttpRemoteConfigSource(_http, HttpRemoteConfigSource.DefaultConfigUrl, versionText,
                new RsaConfigVerifier(RsaConfigVerifier.LoadEmbeddedPublicKey())),
            version);
        _ = config.RefreshAsync();
        var telemetry = new UninstallTelemetryService(_http, telemetryContext, runLog, versionText);

        JsonAppSettings settings = _settings = new JsonAppSettings(Path.Combine(dataDir, "settings.json"));

        // Windows. The restore point and the closing of locking programs follow their settings at each removal.
        var registry = new WindowsRegistryReader();
        var fileSystem = new WindowsFileSystemReader();
        var clock = new SystemClock();
        var shortcuts = new WindowsShortcutResolver();
        var quarantine = new WindowsQuarantineStore(Path.Combine(dataDir, "Quarantine"));
        var recycleBin = new WindowsRecycleBin();
        var restorePoints = new WindowsRestorePointService(() => settings.CreateRestorePoint);
        var appxInventory = new WindowsAppxInventory();
        var snapshots = new SqliteSnapshotStore($"Data Source={Path.Combine(dataDir, "snapshots.db")}");
        var lockReleaser = new PlanLockReleaser(new WindowsLockReleaser(() => settings.AutoCloseLockedPrograms));

        // The App's own stores and hosts.
        var pendingUninstalls = new JsonPendingUninstallStore(Path.Combine(dataDir, "pending-uninstalls.json"));
        var ignoredApps = new JsonIgnoredAppStore(Path.Combine(dataDir, "ignored-apps.json"));
        var toasts = new ToastService();
        _toasts = toasts;
        var progress = new JobProgressHost();
        var icons = new AppIconLoader();

        // Core.
        var inventory = new ApplicationInventory(registry);
        var guard = new SharedComponentGuard([new SharedDllsSource(registry), new MsiComponentSource(registry)]);
        var leftoverScanner = new LeftoverScanner(fileSystem, registry, WindowsLocations.Leftovers, shortcuts);
        var orchestrator = new UninstallOrchestrator(quarantine, clock);
        var coordinator = new UninstallCoordinator(restorePoints, new WindowsNativeUninstaller(), inventory,
            leftoverScanner, guard, clock, new TaskDelay());
        var forcedUninstaller = new ForcedUninstaller(registry, leftoverScanner, guard,
            new OwnedServiceScanner(registry, WindowsLocations.SharedInstallRoots));
        var browserScanner = new BrowserExtensionScanner(fileSystem, WindowsLocations.BrowserExtensions);
        var riskSource = new BundledExtensionRiskSource();
        var junkScanner = new JunkScanner(fileSystem, WindowsLocations.Junk);
        var devToolScanner = new DevToolCacheScanner(fileSystem, WindowsLocations.DevTools);
        var autorunScanner = new AutorunScanner(registry, fileSystem, WindowsLocations.Autoruns);

        if (mode == AppLaunchMode.Resume)
        {
            await ResumeAsync(new ResumeCoordinator(pendingUninstalls, inventory, leftoverScanner, guard, orchestrator), toasts);
        }

        var uninstallDialogs = new MessageBoxUninstallDialogs(new WindowsFileLockInspector(), settings);
        var leftoverCleanup = new LeftoverCleanupService(uninstallDialogs, progress, orchestrator, lockReleaser, toasts);
        var flyout = new DetectionFlyout(leftoverCleanup, ignoredApps, toasts, icons);
        _monitor = new OutsideUninstallMonitor(new WindowsUninstallKeyWatcher(),
            new OutsideUninstallDetector(inventory, leftoverScanner, guard, ignoredApps),
            flyout, settings, new SelfUninstallSignal());

        var windowsAppsDialogs = new MessageBoxWindowsAppsDialogs();
        var storeUninstall = new StoreUninstallService(
            new AppxUninstallCoordinator(appxInventory, new WindowsAppxUninstaller(), restorePoints, clock),
            windowsAppsDialogs, progress, telemetry);
        var programs = new MainViewModel(
            inventory,
            appxInventory,
            storeUninstall,
            windowsAppsDialogs,
            new InstallSizeCalculator(fileSystem, WindowsLocations.SharedInstallRoots),
            icons,
            coordinator,
            new BatchUninstallCoordinator(coordinator, orchestrator, lockReleaser),
            forcedUninstaller,
            new BatchForcedUninstallCoordinator(forcedUninstaller, orchestrator, lockReleaser),
            leftoverCleanup,
            new RebootResumeService(pendingUninstalls, new WindowsResumeScheduler(), clock),
            uninstallDialogs,
            progress,
            new InstallMonitor(new SystemSnapshotCapture(registry, fileSystem, WindowsLocations.Monitor, clock), snapshots),
            new MonitorWizardDialogs(),
            new WindowsAppsViewModel(appxInventory, storeUninstall, windowsAppsDialogs, icons, progress),
            new BrowserExtensionsViewModel(browserScanner, quarantine, toasts),
            new HunterResolver(inventory),
            new HunterTargeter(shortcuts),
            new UpdateService(new UpdateChecker(new ConfigReleaseSource(config), version),
                new UpdateInstaller(_http, config), new MessageBoxUpdateDialogs()),
            telemetry,
            _monitor);
        var quarantineScreen = new QuarantineViewModel(quarantine, new MessageBoxQuarantineDialogs(), progress, settings);
        var traced = new TracedProgramsViewModel(snapshots, new TraceUninstaller(snapshots, orchestrator, guard),
            new MessageBoxTracedProgramDialogs(), new TraceSerializer(), new TraceFileService(), new TraceArchiveDialogs(),
            progress, _monitor, inventory, icons);
        var startup = new StartupViewModel(
            new AutorunViewModel(autorunScanner, new WindowsStartupApprovalController(), toasts, icons),
            new StartupItemsViewModel(
                new StartupItemsCoordinator(new ServiceAutostartScanner(registry, WindowsLocations.Services),
                    new WindowsServiceAutostartController(), new WindowsScheduledTaskController()),
                new MessageBoxStartupItemsDialogs(), toasts, icons));
        var cleanup = new CleanupViewModel(
            new JunkViewModel(junkScanner, new JunkCleaner(recycleBin), new MessageBoxJunkDialogs(), progress),
            new DevToolCacheViewModel(devToolScanner, new DevToolCacheCleaner(recycleBin), new MessageBoxDevToolDialogs(), progress),
            new ProjectArtifactsViewModel(
                new WorkspaceArtifactScanner(fileSystem, new ProjectRootListFile(Path.Combine(dataDir, "project-roots.txt"), WindowsLocations.ProjectFolders),
                    WindowsLocations.Workspaces),
                new ProjectArtifactCleaner(recycleBin), new MessageBoxProjectArtifactsDialogs(), progress),
            new RecycleBinViewModel(recycleBin, new MessageBoxRecycleBinDialogs(), progress));
        var deepClean = new DeepCleanViewModel(
            new DeepCleanScanner(registry, fileSystem, inventory, guard, WindowsLocations.DeepClean, shortcuts),
            orchestrator, new MessageBoxDeepCleanDialogs(), progress, settings);
        var privacy = new PrivacyViewModel(
            new HistoryViewModel(new HistoryScanner(fileSystem, WindowsLocations.History), new HistoryCleaner(recycleBin),
                new MessageBoxHistoryDialogs(), progress),
            new MruViewModel(new MruScanner(registry, WindowsLocations.Mru), new OfficeMruScanner(registry, WindowsLocations.OfficeMru),
                new MruCleaner(orchestrator), new MessageBoxMruDialogs()));
        var safeSurfing = new SafeSurfingViewModel(
            new ExtensionRiskScanner(browserScanner, riskSource, WindowsLocations.ExtensionRisk),
            riskSource, quarantine, new MessageBoxSafeSurfingDialogs(), toasts);
        var settingsScreen = new SettingsViewModel(theme, settings, settings, flyout, new LogonTaskRegistrar(), toasts,
            config, telemetryContext);
        // Turning watching on in Settings starts the monitor now; Start itself checks the setting.
        settingsScreen.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(SettingsViewModel.WatchOutsideUninstalls) && config.Current.Features.OutsideUninstallWatcher)
            {
                _monitor.Start();
            }
        };
        var shell = new ShellViewModel(theme, programs, quarantineScreen,
            new DashboardViewModel(programs, quarantineScreen, junkScanner, devToolScanner, autorunScanner, traced, toasts),
            settingsScreen, traced, startup, cleanup, deepClean, privacy, safeSurfing, toasts, config);

        _window = new MainWindow(shell);
        MainWindow = _window;
        _window.Closing += OnShellClosing;
        _window.Closed += (_, _) => ExitProgram();
        if (mode == AppLaunchMode.Tray)
        {
            // Dialogs take the main window as Owner, which WPF refuses for a window that has no
            // handle yet; the handle is made without showing the window.
            new WindowInteropHelper(_window).EnsureHandle();
            _tray = new TrayIcon(ShowShell, ExitProgram);
        }
        else
        {
            ShowShell();
        }

        // The kill switch is the config's; the monitor itself checks the user's setting.
        if (config.Current.Features.OutsideUninstallWatcher)
        {
            _monitor.Start();
        }

        _ = PurgeExpiredAsync(new QuarantineRetentionService(quarantine, clock), settings.Retention);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The monitor disposes the uninstall-key watcher it listens to.
        _monitor?.Dispose();
        _tray?.Dispose();
        _http.Dispose();
        Log.Information("ZalsaNia exiting");
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    private void ShowShell()
    {
        if (_window is null)
        {
            return;
        }

        _window.Show();
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }

        _window.Activate();
    }

    /// <summary>
    /// With MinimizeToTray on, closing only hides the window behind a tray icon, in any launch mode, and
    /// once the program lives in the tray it stays there until Exit. The setting is read at each close,
    /// so a change in Settings applies at once.
    /// </summary>
    private void OnShellClosing(object? sender, CancelEventArgs e)
    {
        if (_exiting || (_tray is null && _settings is not { MinimizeToTray: true }))
        {
            return;
        }

        e.Cancel = true;
        _window?.Hide();
        _tray ??= new TrayIcon(ShowShell, ExitProgram);
    }

    private void ExitProgram()
    {
        if (_exiting)
        {
            return;
        }

        _exiting = true;
        Shutdown();
    }

    /// <summary>
    /// Finishes the uninstalls a restart interrupted (IResumeScheduler arranged this launch), before
    /// the window opens. A failure is logged and the start goes on.
    /// </summary>
    private static async Task ResumeAsync(ResumeCoordinator resume, IToastService toasts)
    {
        try
        {
            // The scan and the moves stay off the UI thread.
            ResumeResult result = await Task.Run(() => resume.RunAsync()).ConfigureAwait(true);
            foreach (ResumeItem item in result.Items)
            {
                Log.Information("Resumed uninstall of {App}: removed {Removed}, {Count} leftover(s) quarantined",
                    item.Application.DisplayName, item.VerifiedRemoved, item.QuarantinedCount);
            }

            if (result.Total > 0)
            {
                toasts.Show("Finished the uninstall after restart",
                    $"{result.QuarantinedTotal} leftover(s) moved to Quarantine", ToastKind.Success);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Resuming the interrupted uninstalls failed");
        }
    }

    /// <summary>The purge job: drops quarantine entries older than the Retention setting's window.</summary>
    private static async Task PurgeExpiredAsync(QuarantineRetentionService retention, QuarantineRetention setting)
    {
        TimeSpan? window = setting switch
        {
            QuarantineRetention.Days30 => TimeSpan.FromDays(30),
            QuarantineRetention.Days60 => TimeSpan.FromDays(60),
            QuarantineRetention.Days90 => TimeSpan.FromDays(90),
            _ => null,
        };
        try
        {
            int purged = await retention.PurgeExpiredAsync(window).ConfigureAwait(false);
            Log.Information("Quarantine retention purge removed {Count} expired entr(ies)", purged);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Quarantine retention purge failed");
        }
    }
}
