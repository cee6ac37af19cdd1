using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// The Cleanup screen: one tab each for junk files, developer caches, project build artifacts and
/// the Windows Recycle Bin, each backed by its own list view model. Only the choice of tab lives
/// here; selecting a tab scans its list.
/// </summary>
public sealed partial class CleanupViewModel : ObservableObject
{
    private readonly HashSet<CleanupTab> _scanned = new();

    public CleanupViewModel(
        JunkViewModel junk,
        DevToolCacheViewModel caches,
        ProjectArtifactsViewModel artifacts,
        RecycleBinViewModel recycleBin)
    {
        Junk = junk;
        Caches = caches;
        Artifacts = artifacts;
        RecycleBin = recycleBin;
    }

    public JunkViewModel Junk { get; }
    public DevToolCacheViewModel Caches { get; }
    public ProjectArtifactsViewModel Artifacts { get; }
    public RecycleBinViewModel RecycleBin { get; }

    /// <summary>The enum's default makes Junk the tab a plain visit scans first.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowJunk), nameof(ShowCaches), nameof(ShowArtifacts), nameof(ShowRecycleBin))]
    public partial CleanupTab Tab { get; set; }

    public bool ShowJunk => Tab == CleanupTab.Junk;
    public bool ShowCaches => Tab == CleanupTab.Caches;
    public bool ShowArtifacts => Tab == CleanupTab.Artifacts;
    public bool ShowRecycleBin => Tab == CleanupTab.RecycleBin;

    [RelayCommand]
    private Task SelectJunk() => Show(CleanupTab.Junk);

    [RelayCommand]
    private Task SelectCaches() => Show(CleanupTab.Caches);

    [RelayCommand]
    private Task SelectArtifacts() => Show(CleanupTab.Artifacts);

    [RelayCommand]
    private Task SelectRecycleBin() => Show(CleanupTab.RecycleBin);

    /// <summary>Runs when the screen is opened without a tab: scans the tab being shown.</summary>
    [RelayCommand]
    private Task Load() => Show(Tab);

    private async Task Show(CleanupTab tab)
    {
        // The tab switches at once, before any scan is awaited.
        Tab = tab;
        // A tab scans once; later rescans happen inside its view model after a clean. The Recycle
        // Bin is the exception: the other tabs' cleans fill it, so it is read again on every visit.
        if (!_scanned.Add(tab) && tab != CleanupTab.RecycleBin)
            return;

        var scan = tab switch
        {
            CleanupTab.Junk => Junk.ScanCommand,
            CleanupTab.Caches => Caches.ScanCommand,
            CleanupTab.Artifacts => Artifacts.ScanCommand,
            _ => RecycleBin.ScanCommand,
        };
        await scan.ExecuteAsync(null);
    }
}
