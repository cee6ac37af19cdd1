/*
 * Runs the app's navigation shell. The constructor wires the theme, settings and child screen view
 * models and builds the rail from section headers and items, adding Safe Surfing only when that
 * feature is on. It then subscribes badge updates to live collections, navigates to the dashboard
 * and starts loading programs. Navigate turns a screen id into a child view model, starts that
 * screen's load or one-time scan, and SetScreen marks the matching rail item active. The scanned
 * flags are shared state that limit the dashboard, deep clean and safe surfing scans to one start
 * per shell instance.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.App.Config;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Top-level shell: the left navigation rail and the current screen.
/// The rail is grouped into named sections with live count badges.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly IThemeService _theme;
    private readonly MainViewModel _programs;
    private readonly QuarantineViewModel _quarantine;
    private readonly DashboardViewModel _dashboard;
    private readonly SettingsViewModel _settings;
    private readonly TracedProgramsViewModel _traced;
    private readonly StartupViewModel _startup;
    private readonly CleanupViewModel _cleanup;
    private readonly DeepCleanViewModel _deepClean;
    private readonly PrivacyViewModel _privacy;
    private readonly SafeSurfingViewModel _safeSurfing;
    private readonly IToastService _toasts;
    /// <summary>
    /// These three items are kept as fields because the Update*Badge methods rewrite their Badge;
    /// every other rail item is created inline and never referenced again.
    /// </summary>
    private readonly ShellNavItem _programsNav;
    private readonly ShellNavItem _quarantineNav;
    private readonly ShellNavItem _safeSurfingNav;

    [ObservableProperty]
    private object? _currentScreen;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private bool _isLight;

    /// <summary>
    /// Each flag is set before its scan starts and is never reset, so later visits skip the scan
    /// whatever that first scan's outcome.
    /// </summary>
    private bool _dashboardScanned;
    private bool _deepCleanScanned;
    private bool _safeSurfingScanned;

    /// <summary>Whether Hunter mode is enabled in the configuration.</summary>
    public bool HunterEnabled { get; }

    public ShellViewModel(
        IThemeService theme,
        MainViewModel programs,
        QuarantineViewModel quarantine,
        DashboardViewModel dashboard,
        SettingsViewModel settings,
        TracedProgramsViewModel traced,
        StartupViewModel startup,
        CleanupViewModel cleanup,
        DeepCleanViewModel deepClean,
        PrivacyViewModel privacy,
        SafeSurfingViewModel safeSurfing,
        IToastService toasts,
        IConfigService config)
    {
        // The property has no setter, so this value read at construction stays for the shell's
        // lifetime.
        HunterEnabled = config.Current.Features.HunterMode;
        _theme = theme;
        _toasts = toasts;
        _programs = programs;
        _quarantine = quarantine;
        _dashboard = dashboard;
        _settings = settings;
        _traced = traced;

        // Adding a program via the + (add-installed) button on Programs
        // lands you on Monitored installs, where it just got added.
        programs.TraceSaved += () => Navigate("monitored");
        _startup = startup;
        _cleanup = cleanup;
        _deepClean = deepClean;
        _privacy = privacy;
        _safeSurfing = safeSurfing;
        // This assigns the backing field directly, so no IsLight change notification fires while
        // the shell is being built.
        _isLight = theme.Current == AppTheme.Light;
        // Settings' Dark/Light switch changes the theme too; the top bar's toggle follows it.
        settings.PropertyChanged += (_, e) =>
        {
            // The handler ignores every other property and reads the theme service rather than the
            // settings value, so IsLight follows whatever theme the service now holds.
            if (e.PropertyName == nameof(SettingsViewModel.IsDark))
                IsLight = theme.Current == AppTheme.Light;
        };

        _programsNav = new ShellNavItem("programs", "Programs", Icons.Programs);
        _quarantineNav = new ShellNavItem("quarantine", "Quarantine", Icons.Quarantine);
        _safeSurfingNav = new ShellNavItem("surfing", "Safe Surfing", Icons.Globe);

        var navItems = new List<ShellNavItem>
        {
            ShellNavItem.Section("Overview"),
            new("dashboard", "Dashboard", Icons.Dashboard),

            ShellNavItem.Section("Manage"),
            _programsNav,
            new("startup", "Startup", Icons.Startup),

            ShellNavItem.Section("Clean"),
            new("cleanup", "Cleanup", Icons.Cleanup),
            new("deepclean", "Deep Clean", Icons.Deep),
            new("privacy", "Privacy", Icons.Privacy),
        };

        // When the feature is off, _safeSurfingNav is still created and its badge still updates,
        // but it is not in the rail; Navigate("surfing") still works.
        if (config.Current.Features.SafeSurfing)
        {
            navItems.Add(_safeSurfingNav);
        }

        navItems.Add(ShellNavItem.Section("Trust"));
        navItems.Add(new ShellNavItem("monitored", "Monitored installs", Icons.Monitored));
        navItems.Add(_quarantineNav);

        // The list's order is the display order; the collection is filled only here.
        NavItems = new ObservableCollection<ShellNavItem>(navItems);

        // Keep the nav badges in sync with the live collections.
        _programs.Apps.CollectionChanged += (_, _) => UpdateProgramsBadge();
        // Badges are computed only when a collection changes, so a badge stays hidden until the
        // first change. A count of 0 gives null and a collapsed badge; a count of 12 gives "12".
        _quarantine.Items.CollectionChanged += (_, _) => UpdateQuarantineBadge();
        _safeSurfing.Items.CollectionChanged += (_, _) => UpdateSafeSurfingBadge();

        // This first navigation starts the one-time dashboard scan; the programs load that follows
        // is started without being awaited.
        Navigate("dashboard");
        _ = _programs.LoadCommand.ExecuteAsync(null);
    }

    /// <summary>The Programs screen, which the global search filters.</summary>
    public MainViewModel Programs => _programs;

    /// <summary>The navigation rail's items, in display order.</summary>
    public ObservableCollection<ShellNavItem> NavItems { get; }

    /// <summary>
    /// Global search: the text filters the Programs screen; a non-blank
    /// search selects all programs and switches to that screen.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        // Every value is forwarded, so clearing the search also clears the Programs filter, but a
        // blank value neither selects all nor switches screens.
        _programs.SearchText = value;
        if (string.IsNullOrWhiteSpace(value))
            return;

        _programs.SelectAllProgramsCommand.Execute(null);
        // Navigating only when Programs is not already showing skips a redundant SetScreen on
        // every keystroke.
        if (CurrentScreen != _programs)
            Navigate("programs");
    }

    [RelayCommand]
    private void Navigate(string id)
    {
        // Cleanup subscreens are addressed as "cleanup:<sub>" (driven by the
        // command palette); a plain screen id carries no subscreen.
        var screen = id;
        string? cleanupSub = null;
        // Only the first colon splits the id. "cleanup:junk" gives screen "cleanup" and sub
        // "junk"; "cleanup:" gives an empty, non-null sub. A sub on any other screen is ignored,
        // and an unknown screen leaves the current screen and active item unchanged.
        var colon = id.IndexOf(':');
        if (colon >= 0)
        {
            screen = id[..colon];
            cleanupSub = id[(colon + 1)..];
        }

        switch (screen)
        {
            case "dashboard":
                // Scan the first time only: later visits keep what the
                // dashboard already has instead of re-scanning.
                if (!_dashboardScanned)
                {
                    _dashboardScanned = true;
                    _ = _dashboard.ScanAllCommand.ExecuteAsync(null);
                }
                SetScreen(_dashboard, screen);
                break;
            case "programs":
                SetScreen(_programs, screen);
                break;
            case "quarantine":
                // Quarantine, monitored, startup and privacy reload on every visit, unlike the
                // screens guarded by a scanned flag.
                _ = _quarantine.LoadCommand.ExecuteAsync(null);
                SetScreen(_quarantine, screen);
                break;
            case "settings":
                SetScreen(_settings, screen);
                break;
            case "monitored":
                _ = _traced.LoadCommand.ExecuteAsync(null);
                SetScreen(_traced, screen);
                break;
            case "startup":
                _ = _startup.LoadCommand.ExecuteAsync(null);
                SetScreen(_startup, screen);
                break;
            case "cleanup":
                // With a subscreen, the selection command runs instead of Load; an unmatched sub
                // such as the empty one runs neither, but the Cleanup screen is still shown.
                if (cleanupSub != null)
                    SelectCleanupSub(cleanupSub);
                else
                    _ = _cleanup.LoadCommand.ExecuteAsync(null);
                SetScreen(_cleanup, screen);
                break;
            case "deepclean":
                // Scan the first time only, so arriving here shows results.
                if (!_deepCleanScanned)
                {
                    _deepCleanScanned = true;
                    _ = _deepClean.ScanCommand.ExecuteAsync(null);
                }
                SetScreen(_deepClean, screen);
                break;
            case "privacy":
                _ = _privacy.LoadCommand.ExecuteAsync(null);
                SetScreen(_privacy, screen);
                break;
            case "surfing":
                if (!_safeSurfingScanned)
                {
                    _safeSurfingScanned = true;
                    _ = _safeSurfing.ScanCommand.ExecuteAsync(null);
                }
                SetScreen(_safeSurfing, screen);
                break;
        }
    }

    private void SelectCleanupSub(string sub)
    {
        // Unknown names match no case and do nothing.
        switch (sub)
        {
            case "junk":
                _cleanup.SelectJunkCommand.Execute(null);
                break;
            case "caches":
                _cleanup.SelectCachesCommand.Execute(null);
                break;
            case "artifacts":
                _cleanup.SelectArtifactsCommand.Execute(null);
                break;
            case "recyclebin":
                _cleanup.SelectRecycleBinCommand.Execute(null);
                break;
        }
    }

    [RelayCommand]
    private void Hunt()
    {
        _programs.HuntCommand.Execute(null);
    }

    [RelayCommand]
    private async Task MonitorInstall()
    {
        // Monitoring is awaited first so the reload that follows can include the newly monitored
        // program.
        await _programs.MonitorInstallCommand.ExecuteAsync(null);
        // Reload so the newly monitored program shows under Monitored installs.
        await _traced.LoadCommand.ExecuteAsync(null);
    }

    /// <summary>Exposed for bottom-right toast binding in the shell.</summary>
    public IToastService Toasts => _toasts;

    [RelayCommand]
    private async Task Refresh()
    {
        // The toast is shown only after the awaited load returns.
        await _programs.LoadCommand.ExecuteAsync(null);
        _toasts.Show("Refreshed", "Library re-scanned", ToastKind.Info);
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        // Setting _settings.IsDark raises the settings handler from the constructor, which
        // recomputes IsLight from the service and gets the same value set here.
        var newTheme = _theme.Toggle();
        IsLight = newTheme == AppTheme.Light;
        _settings.IsDark = newTheme == AppTheme.Dark;
        _toasts.Show((IsLight ? "Light" : "Dark") + " theme", "Appearance updated", ToastKind.Success);
    }

    private void SetScreen(object screen, string id)
    {
        CurrentScreen = screen;
        // Section headers have an empty Id, so no screen id passed here marks them active.
        foreach (var item in NavItems)
        {
            item.IsActive = item.Id == id;
        }
    }

    private void UpdateProgramsBadge()
    {
        // Zero apps gives null, which collapses the badge through ShellNavItem.BadgeVisibility.
        _programsNav.Badge = _programs.Apps.Count > 0 ? _programs.Apps.Count.ToString() : null;
    }

    private void UpdateQuarantineBadge()
    {
        _quarantineNav.Badge = _quarantine.Items.Count > 0 ? _quarantine.Items.Count.ToString() : null;
    }

    private void UpdateSafeSurfingBadge()
    {
        _safeSurfingNav.Badge = _safeSurfing.Items.Count > 0 ? _safeSurfing.Items.Count.ToString() : null;
    }
}
