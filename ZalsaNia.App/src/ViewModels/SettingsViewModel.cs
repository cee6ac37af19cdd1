/*
 * The view model copies stored settings from the theme, monitoring, app-settings and telemetry
 * services into observable properties when it is built. It writes each later change back through
 * the matching generated On...Changed partial hook. Relay commands switch the visible section and
 * the theme. They also set scan depth and quarantine options, open configured links through the
 * shell, and show the detection flyout in preview mode with a sample detection built locally.
 * Turning outside-uninstall watching on or off also registers or removes a logon task.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.App.Config;
using ZalsaNia.App.Telemetry;
using ZalsaNia.Core;
using ZalsaNia.Core.Detection;

namespace ZalsaNia.App.ViewModels;

/// <summary>ViewModel for the Settings page.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Injected services, kept for the lifetime of the view model and used by the change hooks and
    /// commands below.
    /// </summary>
    private readonly IThemeService _theme;
    private readonly IMonitoringSettings _monitoring;
    private readonly IAppSettings _settings;
    private readonly IDetectionFlyout _flyout;
    private readonly ILogonTaskRegistrar _logonTask;
    private readonly IToastService _toasts;
    private readonly IConfigService _config;
    private readonly ITelemetrySettings _telemetry;

    public SettingsViewModel(
        IThemeService theme,
        IMonitoringSettings monitoring,
        IAppSettings settings,
        IDetectionFlyout flyout,
        ILogonTaskRegistrar logonTask,
        IToastService toasts,
        IConfigService config,
        ITelemetrySettings telemetry)
    {
        _theme = theme;
        _monitoring = monitoring;
        _settings = settings;
        _flyout = flyout;
        _logonTask = logonTask;
        _toasts = toasts;
        _config = config;
        _telemetry = telemetry;

        // Backing fields are assigned here rather than the generated properties, so no
        // On...Changed hook runs while loading. Nothing is written back to the services, and the
        // logon task is neither registered nor removed just by opening the page.
        _isDark = theme.Current == AppTheme.Dark;
        _watchOutsideUninstalls = monitoring.WatchOutsideUninstalls;
        _showDetectionFlyout = monitoring.ShowDetectionFlyout;
        _minimizeToTray = settings.MinimizeToTray;
        _createRestorePoint = settings.CreateRestorePoint;
        _confirmBeforeForceUninstall = settings.ConfirmBeforeForceUninstall;
        _autoCloseLockedPrograms = settings.AutoCloseLockedPrograms;
        _scanDepth = settings.ScanDepth;
        _preSelectExact = settings.PreSelectExact;
        _preSelectHigh = settings.PreSelectHigh;
        _preSelectLow = settings.PreSelectLow;
        _autoMonitorNewInstalls = settings.AutoMonitorNewInstalls;
        _autoCleanSafeOrphans = settings.AutoCleanSafeOrphans;
        _notifyLeftovers = settings.NotifyLeftovers;
        _notifyRiskyExtensions = settings.NotifyRiskyExtensions;
        _notifyBundledSoftware = settings.NotifyBundledSoftware;
        _notifyAppUpdate = settings.NotifyAppUpdate;
        _notifyLowDiskSpace = settings.NotifyLowDiskSpace;
        _notifyMonitorLogReady = settings.NotifyMonitorLogReady;
        _notifyQuarantineLimit = settings.NotifyQuarantineLimit;
        _retention = settings.Retention;
        _sizeLimit = settings.SizeLimit;
        _confirmBeforePermanentDelete = settings.ConfirmBeforePermanentDelete;
        _shareUsageData = telemetry.TelemetryEnabled;
    }

    /// <summary>Which section is shown (left-nav selection).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGeneral), nameof(IsUninstall), nameof(IsMonitoring),
        nameof(IsNotifications), nameof(IsQuarantine), nameof(IsIgnore), nameof(IsAbout))]
    private SettingsCategory _category;

    /// <summary>
    /// Each flag is true for exactly one category. They are recomputed on read, and the
    /// NotifyPropertyChangedFor list on _category raises their change events, so a new flag must
    /// also be added to that list.
    /// </summary>
    public bool IsGeneral => Category == SettingsCategory.General;
    public bool IsUninstall => Category == SettingsCategory.Uninstall;
    public bool IsMonitoring => Category == SettingsCategory.Monitoring;
    public bool IsNotifications => Category == SettingsCategory.Notifications;
    public bool IsQuarantine => Category == SettingsCategory.Quarantine;
    public bool IsIgnore => Category == SettingsCategory.Ignore;
    public bool IsAbout => Category == SettingsCategory.About;

    /// <summary>
    /// The category arrives as the command parameter from the view. Selecting the already-shown
    /// category raises nothing, because the generated setter skips equal values.
    /// </summary>
    [RelayCommand]
    private void SelectCategory(SettingsCategory category) => Category = category;

    /// <summary>True when the Dark theme is active (drives segmented toggle).</summary>
    [ObservableProperty]
    private bool _isDark;

    /// <summary>Minimize to tray behaviour.</summary>
    [ObservableProperty]
    private bool _minimizeToTray;

    /// <summary>Anonymous usage-sharing opt-in.</summary>
    [ObservableProperty]
    private bool _shareUsageData;

    /// <summary>
    /// Generated setters only call these hooks when the value actually differs, so re-setting the
    /// same value never reaches the settings store.
    /// </summary>
    partial void OnMinimizeToTrayChanged(bool value) => _settings.MinimizeToTray = value;

    /// <summary>
    /// The opt-in goes to the telemetry service rather than the app settings, matching where the
    /// constructor read it from.
    /// </summary>
    partial void OnShareUsageDataChanged(bool value) => _telemetry.TelemetryEnabled = value;

    [RelayCommand]
    private void SetDark()
    {
        // Toggle flips the theme, so it is only called when the theme is not already Dark. An
        // unconditional call would switch a dark theme back to Light.
        if (_theme.Current != AppTheme.Dark)
        {
            _theme.Toggle();
        }

        // IsDark is re-read from the service instead of being set to true, so the toggle reflects
        // the theme actually in effect. IsDark has no change hook, so setting it elsewhere does
        // not change the theme.
        IsDark = _theme.Current == AppTheme.Dark;
    }

    [RelayCommand]
    private void SetLight()
    {
        // Same guard as SetDark: Toggle is only called when the theme is not already Light.
        if (_theme.Current != AppTheme.Light)
        {
            _theme.Toggle();
        }

        IsDark = _theme.Current == AppTheme.Dark;
    }

    /// <summary>
    /// Only shows an informational toast; neither the theme service nor IsDark is touched.
    /// </summary>
    [RelayCommand]
    private void SetSystemTheme()
        => _toasts.Show("Following system", "Theme will follow your Windows setting.", ToastKind.Info);

    /// <summary>App version string.</summary>
    public string Version => System.Reflection.Assembly.GetExecutingAssembly()
        .GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Scan depth.</summary>
    [ObservableProperty]
    private ScanDepth _scanDepth;

    /// <summary>Whether locked programs are closed automatically during uninstall.</summary>
    [ObservableProperty]
    private bool _autoCloseLockedPrograms;

    /// <summary>Pre-select EXACT leftovers.</summary>
    [ObservableProperty]
    private bool _preSelectExact;

    /// <summary>Pre-select HIGH probability leftovers.</summary>
    [ObservableProperty]
    private bool _preSelectHigh;

    /// <summary>Pre-select LOW probability leftovers.</summary>
    [ObservableProperty]
    private bool _preSelectLow;

    /// <summary>
    /// Each scan and pre-select hook writes its value straight to the one matching app setting.
    /// </summary>
    partial void OnScanDepthChanged(ScanDepth value) => _settings.ScanDepth = value;

    partial void OnAutoCloseLockedProgramsChanged(bool value) => _settings.AutoCloseLockedPrograms = value;

    partial void OnPreSelectExactChanged(bool value) => _settings.PreSelectExact = value;

    partial void OnPreSelectHighChanged(bool value) => _settings.PreSelectHigh = value;

    partial void OnPreSelectLowChanged(bool value) => _settings.PreSelectLow = value;

    /// <summary>
    /// Routed through the ScanDepth property rather than the field, so the change hook persists the
    /// new depth and the view is notified.
    /// </summary>
    [RelayCommand]
    private void SetScanDepth(ScanDepth depth) => ScanDepth = depth;

    /// <summary>Watch applications removed outside ZalsaNia.</summary>
    [ObservableProperty]
    private bool _watchOutsideUninstalls;

    /// <summary>Show a flyout after an outside uninstall is detected.</summary>
    [ObservableProperty]
    private bool _showDetectionFlyout;

    /// <summary>Automatically monitor new installs.</summary>
    [ObservableProperty]
    private bool _autoMonitorNewInstalls;

    /// <summary>Auto-clean safe orphaned leftovers.</summary>
    [ObservableProperty]
    private bool _autoCleanSafeOrphans;

    /// <summary>
    /// The flag is stored before the logon task is changed. For example, true calls
    /// EnsureRegistered, false calls Unregister. The early return keeps Unregister from running
    /// right after a registration.
    /// </summary>
    partial void OnWatchOutsideUninstallsChanged(bool value)
    {
        _monitoring.WatchOutsideUninstalls = value;
        if (value)
        {
            _logonTask.EnsureRegistered();
            return;
        }

        _logonTask.Unregister();
    }

    /// <summary>
    /// This flag belongs to the monitoring service, not the app settings, like
    /// WatchOutsideUninstalls above.
    /// </summary>
    partial void OnShowDetectionFlyoutChanged(bool value) => _monitoring.ShowDetectionFlyout = value;

    /// <summary>
    /// Monitoring behaviour flags that, unlike the two above, are kept in the app settings.
    /// </summary>
    partial void OnAutoMonitorNewInstallsChanged(bool value) => _settings.AutoMonitorNewInstalls = value;

    partial void OnAutoCleanSafeOrphansChanged(bool value) => _settings.AutoCleanSafeOrphans = value;

    /// <summary>Notify when leftovers are detected.</summary>
    [ObservableProperty]
    private bool _notifyLeftovers;

    /// <summary>Notify when new risky extensions are added.</summary>
    [ObservableProperty]
    private bool _notifyRiskyExtensions;

    /// <summary>Notify when bundled software is detected.</summary>
    [ObservableProperty]
    private bool _notifyBundledSoftware;

    /// <summary>Notify when a new version is available.</summary>
    [ObservableProperty]
    private bool _notifyAppUpdate;

    /// <summary>Notify on low disk space.</summary>
    [ObservableProperty]
    private bool _notifyLowDiskSpace;

    /// <summary>Notify when a monitor log is ready.</summary>
    [ObservableProperty]
    private bool _notifyMonitorLogReady;

    /// <summary>Notify when the quarantine limit is reached.</summary>
    [ObservableProperty]
    private bool _notifyQuarantineLimit;

    /// <summary>
    /// Each notification hook copies its value into the one app setting of the same name, with no
    /// other side effect.
    /// </summary>
    partial void OnNotifyLeftoversChanged(bool value) => _settings.NotifyLeftovers = value;

    partial void OnNotifyRiskyExtensionsChanged(bool value) => _settings.NotifyRiskyExtensions = value;

    partial void OnNotifyBundledSoftwareChanged(bool value) => _settings.NotifyBundledSoftware = value;

    partial void OnNotifyAppUpdateChanged(bool value) => _settings.NotifyAppUpdate = value;

    partial void OnNotifyLowDiskSpaceChanged(bool value) => _settings.NotifyLowDiskSpace = value;

    partial void OnNotifyMonitorLogReadyChanged(bool value) => _settings.NotifyMonitorLogReady = value;

    partial void OnNotifyQuarantineLimitChanged(bool value) => _settings.NotifyQuarantineLimit = value;

    /// <summary>Quarantine retention period.</summary>
    [ObservableProperty]
    private QuarantineRetention _retention;

    /// <summary>Quarantine size limit.</summary>
    [ObservableProperty]
    private QuarantineSizeLimit _sizeLimit;

    /// <summary>Confirm before permanently deleting a quarantined item.</summary>
    [ObservableProperty]
    private bool _confirmBeforePermanentDelete;

    /// <summary>Create a restore point before an uninstall.</summary>
    [ObservableProperty]
    private bool _createRestorePoint;

    /// <summary>Confirm before a forced uninstall.</summary>
    [ObservableProperty]
    private bool _confirmBeforeForceUninstall;

    /// <summary>
    /// Quarantine and uninstall-safety hooks, each writing one app setting directly.
    /// </summary>
    partial void OnRetentionChanged(QuarantineRetention value) => _settings.Retention = value;

    partial void OnSizeLimitChanged(QuarantineSizeLimit value) => _settings.SizeLimit = value;

    partial void OnConfirmBeforePermanentDeleteChanged(bool value) => _settings.ConfirmBeforePermanentDelete = value;

    partial void OnCreateRestorePointChanged(bool value) => _settings.CreateRestorePoint = value;

    partial void OnConfirmBeforeForceUninstallChanged(bool value) => _settings.ConfirmBeforeForceUninstall = value;

    /// <summary>Preview the flyout with sample leftovers.</summary>
    [RelayCommand]
    private void PreviewLeftovers() => _flyout.Show(SampleDetection(withLeftovers: true), isPreview: true);

    /// <summary>Preview the flyout's clean state (no leftovers found).</summary>
    [RelayCommand]
    private void PreviewClean() => _flyout.Show(SampleDetection(withLeftovers: false), isPreview: true);

    /// <summary>
    /// Goes through the property so OnRetentionChanged persists the choice.
    /// </summary>
    [RelayCommand]
    private void SetRetention(QuarantineRetention value) => Retention = value;

    /// <summary>
    /// Goes through the property so OnSizeLimitChanged persists the choice.
    /// </summary>
    [RelayCommand]
    private void SetSizeLimit(QuarantineSizeLimit value) => SizeLimit = value;

    /// <summary>
    /// Read from the current configuration on every get and may be null. OpenUrl ignores null or
    /// blank values, so a missing link does nothing.
    /// </summary>
    public string? PrivacyUrl => _config.Current.Links.PrivacyPolicy;
    public string? LicenseUrl => _config.Current.Links.License;
    public string? SupportUrl => _config.Current.Links.Support;

    [RelayCommand]
    private void OpenUrl(string? url)
    {
        // Null, empty or whitespace-only input returns without starting anything or showing a
        // toast.
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler.
            // Without it, the string would be treated as an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true,
            });
        }
        catch (System.Exception)
        {
            // Any exception from starting the process is caught and shown as a warning toast
            // containing the URL. Nothing is rethrown to the command.
            _toasts.Show("Couldn't open link", url, ToastKind.Warning);
        }
    }

    // Sample outcome for the preview.
    private static OutsideUninstallDetection SampleDetection(bool withLeftovers)
    {
        // Local helpers that build sample removal actions, all with the same fixed reason text;
        // registry entries get LocalMachine and no value name or data.
        RemovalAction Folder(string path, long bytes, Confidence confidence)
            => new FileRemoval(new FileSystemEntry(path, IsDirectory: true, SizeBytes: bytes), confidence, "Sample leftover (preview).");

        RemovalAction Registry(string keyPath, Confidence confidence)
            => new RegistryRemoval(new RegistryEntry(RegistryHive.LocalMachine, keyPath, null, null), confidence, "Sample leftover (preview).");

        // Only the display name, publisher and version switch between the two previews; Id and
        // InstallLocation are the same in both.
        var app = new InstalledApplication(
            Id: "audacity-preview",
            DisplayName: withLeftovers ? "Audacity" : "Core Temp",
            Publisher: withLeftovers ? "Muse Group" : "ALCPU",
            DisplayVersion: withLeftovers ? "3.4.2" : "1.20.1",
            InstallLocation: @"C:\Program Files\Audacity",
            UninstallString: null,
            QuietUninstallString: null,
            EstimatedSizeBytes: null,
            InstallDate: null);

        // Sizes are in bytes, computed in long arithmetic because of the L suffix. For example,
        // 186L * 1024 * 1024 is 195,035,136 bytes, that is 186 MiB. The registry action carries no
        // size. With withLeftovers false the array is empty, which gives the flyout its clean
        // state.
        RemovalAction[] sample = withLeftovers
        ?
        [
            Folder(@"C:\Program Files\Audacity", 186L * 1024 * 1024, Confidence.High),
            Folder(@"C:\Users\you\AppData\Roaming\Audacity", 42L * 1024 * 1024, Confidence.High),
            Registry(@"Software\Classes\.aup3", Confidence.High),
            Folder(@"C:\Program Files\Common Files\FFmpeg", 38L * 1024 * 1024, Confidence.Low),
        ]
        : [];

        // The plan is keyed by the sample application's Id and holds the sample actions in the
        // order listed above.
        var plan = new RemovalPlan(app.Id, sample.ToImmutableArray());
        return new OutsideUninstallDetection(app, plan);
    }
}
