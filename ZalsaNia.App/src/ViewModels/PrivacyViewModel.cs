using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Drives the unified Privacy page. It shows browsing history and Windows history in one
/// place with one selector. The page reuses the two existing view models and routes
/// between them.
///
/// <para>The view models are injected rather than constructed here.</para>
/// </summary>
public sealed partial class PrivacyViewModel : ObservableObject
{
    private bool _browserScanned;
    private bool _windowsScanned;

    public PrivacyViewModel(HistoryViewModel browser, MruViewModel windows)
    {
        Browser = browser;
        Windows = windows;
    }

    /// <summary>The browsing-history view model.</summary>
    public HistoryViewModel Browser { get; }

    /// <summary>The Windows-history view model.</summary>
    public MruViewModel Windows { get; }

    /// <summary>True when the matching tab is the active one.</summary>
    public bool ShowBrowser => Tab == PrivacyTab.BrowserHistory;
    public bool ShowWindows => Tab == PrivacyTab.WindowsHistory;

    /// <summary>
    /// The enum's default makes browsing history the first tab that Load scans.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBrowser))]
    [NotifyPropertyChangedFor(nameof(ShowWindows))]
    private PrivacyTab _tab;

    [RelayCommand]
    private Task SelectBrowser() => Show(PrivacyTab.BrowserHistory);

    [RelayCommand]
    private Task SelectWindows() => Show(PrivacyTab.WindowsHistory);

    /// <summary>Runs when the page appears. It scans the tab being shown. Each category is
    /// scanned only once during this view model's lifetime.</summary>
    [RelayCommand]
    private Task Load() => Show(Tab);

    private async Task Show(PrivacyTab tab)
    {
        // The tab switches at once, before any scan is awaited.
        Tab = tab;
        switch (tab)
        {
            case PrivacyTab.BrowserHistory:
                if (!_browserScanned)
                {
                    // The flag is set before the scan is awaited. Selecting the same tab again
                    // while its scan is still running doesn't start a second scan.
                    _browserScanned = true;
                    await Browser.ScanCommand.ExecuteAsync(null);
                }
                break;

            case PrivacyTab.WindowsHistory:
                if (!_windowsScanned)
                {
                    _windowsScanned = true;
                    // Later rescans happen inside MruViewModel itself, for example after a clean,
                    // and not through this method.
                    await Windows.ScanCommand.ExecuteAsync(null);
                }
                break;
        }
    }
}
