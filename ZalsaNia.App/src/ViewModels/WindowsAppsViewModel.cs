/*
 * Backs the installed store-apps page: it reads packages from the inventory, wraps each in a row
 * view model and shows them through a filtered view split into a Windows segment and a third-party
 * segment. Each row's selection changes feed a shared selected count, and switching segment clears
 * every selection before the view is re-filtered. Uninstalling one app or a confirmed batch goes
 * through the uninstall service and then reloads the whole list, which starts a fresh icon pass.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using ZalsaNia.Core.Appx;

namespace ZalsaNia.App.ViewModels;

public sealed partial class WindowsAppsViewModel : ObservableObject
{
    private readonly IAppxInventory _inventory;
    private readonly StoreUninstallService _storeUninstall;
    private readonly IWindowsAppsDialogs _dialogs;
    private readonly IAppIconLoader _iconLoader;
    private readonly IUninstallProgress _uninstallProgress;
    public WindowsAppsViewModel(
        IAppxInventory inventory,
        StoreUninstallService storeUninstall,
        IWindowsAppsDialogs dialogs,
        IAppIconLoader iconLoader,
        IUninstallProgress uninstallProgress)
    {
        _inventory = inventory;
        _storeUninstall = storeUninstall;
        _dialogs = dialogs;
        _iconLoader = iconLoader;
        _uninstallProgress = uninstallProgress;
    }

    public ObservableCollection<WindowsAppViewModel> Apps { get; } = [];

    private ICollectionView? _appsView;

    /// <summary>
    /// Built lazily on first read, so the filter attaches to the default view of Apps only once the
    /// page asks for it.
    /// </summary>
    public ICollectionView AppsView => _appsView ??= BuildAppsView();

    private ICollectionView BuildAppsView()
    {
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(Apps);
        view.Filter = o => o is WindowsAppViewModel app && InSegment(app);
        return view;
    }

    /// <summary>
    /// Rows whose publisher contains "Microsoft" in any case count as Windows apps; a null
    /// publisher falls to the third-party segment.
    /// </summary>
    private bool InSegment(WindowsAppViewModel app)
    {
        var isWindows = app.Publisher?.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) == true;
        return Segment == WindowsAppSegment.Windows ? isWindows : !isWindows;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowWindows))]
    [NotifyPropertyChangedFor(nameof(ShowThirdParty))]
    public partial WindowsAppSegment Segment { get; set; } = WindowsAppSegment.Windows;

    public bool ShowWindows => Segment == WindowsAppSegment.Windows;
    public bool ShowThirdParty => Segment == WindowsAppSegment.ThirdParty;

    [RelayCommand]
    private void SelectWindows() => Segment = WindowsAppSegment.Windows;

    [RelayCommand]
    private void SelectThirdParty() => Segment = WindowsAppSegment.ThirdParty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial bool IsBusy { get; set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial string? ErrorMessage { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial int SelectedCount { get; set; }

    public bool HasSelection => SelectedCount > 0;

    /// <summary>
    /// Notified only through IsBusy and ErrorMessage, which works because IsBusy turns false after
    /// Apps is refilled. For example, zero packages with no error shows the empty state.
    /// </summary>
    public bool IsEmpty => !IsBusy && ErrorMessage is null && Apps.Count == 0;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so Apps and the bound view are
            // changed only there.
            var packages = await Task.Run(_inventory.List).ConfigureAwait(true);

            // Selection is cleared before the old rows are dropped, so SelectedCount falls to zero
            // rather than counting rows that are about to go.
            ClearSelectionCore();
            Apps.Clear();
            foreach (var package in packages)
            {
                var app = new WindowsAppViewModel(package);
                app.PropertyChanged += OnAppSelectionChanged;
                Apps.Add(app);
            }

            // Icons load after the list is visible. The task is stored so tests
            // (and anything else) can await completion deterministically instead
            // of racing a fixed delay.
            IconFillTask = FillIconsAsync();
        }
        catch (Exception ex)
        {
            // Apps keeps whatever it held before the failure, and IsEmpty stays false while
            // ErrorMessage is set.
            ErrorMessage = $"Couldn't read installed apps: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Null until the first successful load.
    /// </summary>
    public Task? IconFillTask { get; private set; }

    private async Task FillIconsAsync()
    {
        // ToList takes a snapshot, so a reload that changes Apps between awaits cannot break the
        // loop.
        foreach (var app in Apps.Where(a => a.NeedsIcon).ToList())
        {
            // Icons load one at a time off the UI thread. A null result leaves the row without an
            // icon.
            var icon = await Task.Run(() => _iconLoader.Load(app.IconSource)).ConfigureAwait(true);
            if (icon is not null) app.ApplyIcon(icon);
        }
    }

    private void OnAppSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WindowsAppViewModel.IsSelected))
            UpdateSelectedCount();
    }

    /// <summary>
    /// Counts over all rows, not just the visible segment.
    /// </summary>
    private void UpdateSelectedCount() => SelectedCount = Apps.Count(a => a.IsSelected);

    [RelayCommand]
    private void ClearSelection() => ClearSelectionCore();

    private void ClearSelectionCore()
    {
        foreach (var app in Apps)
            app.IsSelected = false;
        UpdateSelectedCount();
    }

    [RelayCommand]
    private async Task UninstallAsync(WindowsAppViewModel? app)
    {
        if (app is null) return;
        // The list reloads only when the service reports success.
        if (!await _storeUninstall.UninstallAsync(app.Model)) return;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task UninstallSelectedAsync()
    {
        // Rows that cannot be removed are skipped even if selected, so the confirmed count matches
        // what is sent.
        var selected = Apps.Where(a => a.IsSelected && a.CanRemove).Select(a => a.Model).ToList();
        if (selected.Count == 0 || !await _dialogs.ConfirmBatchAsync(selected.Count)) return;

        var (removed, failed) = await _uninstallProgress.RunAsync($"{selected.Count} apps",
            false, () => _storeUninstall.UninstallManyAsync(selected));
        _dialogs.ShowBatchResult(removed, failed);
        await LoadAsync();
    }

    partial void OnSegmentChanged(WindowsAppSegment value)
    {
        // The count covers hidden rows too, so clearing here keeps selections from the other
        // segment out of the batch.
        ClearSelectionCore();
        // Skipped if the view was never built. The filter reads Segment again on refresh.
        _appsView?.Refresh();
    }
}

/// <summary>
/// A row in the store-apps grid. Wraps the platform-neutral
/// <see cref="AppxPackage"/> model so the Views layer never reaches into
/// <c>ZalsaNia.Core.Appx</c> directly.
/// </summary>
public sealed partial class WindowsAppViewModel : ObservableObject
{
    /// <summary>
    /// Display values are copied once, so the row does not follow later changes to the model.
    /// </summary>
    public WindowsAppViewModel(AppxPackage model)
    {
        Model = model;
        DisplayName = model.DisplayName;
        Publisher = model.Publisher;
        Version = model.Version;
        FullName = model.FullName;
        // The inventory's precomputed flag decides whether the app can be removed.
        CanRemove = model.IsRemovable;
    }

    public AppxPackage Model { get; }

    public string DisplayName { get; }
    public string Publisher { get; }
    public string Version { get; }
    public string FullName { get; }
    public bool CanRemove { get; }

    public string RemovableDisplay => CanRemove ? "Yes" : "System app";

    public string? IconSource => Model.LogoPath;

    // The app's icon, loaded off the UI thread by the page after the list
    // appears. Null until it arrives (or forever, if the app ships none).
    [ObservableProperty]
    public partial System.Windows.Media.ImageSource? Icon { get; set; }

    /// <summary>True when an icon is wanted but none has loaded yet.</summary>
    public bool NeedsIcon => Icon is null && IconSource is not null;

    public void ApplyIcon(System.Windows.Media.ImageSource icon) => Icon = icon;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>
    /// Selecting a row that cannot be removed is reverted at once. The second change carries false,
    /// so it does not repeat, and each change still updates the count.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        if (value && !CanRemove)
            IsSelected = false;
    }
}
