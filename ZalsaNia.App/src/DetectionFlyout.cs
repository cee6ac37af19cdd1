using System.Windows;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core.Detection;

namespace ZalsaNia.App;

/// <summary>
/// Opens a <see cref="DetectionFlyoutWindow"/> for each detection. The outside-uninstall monitor
/// calls <see cref="Show"/> from a thread-pool thread, so the window is built on the UI thread.
/// </summary>
public sealed class DetectionFlyout : IDetectionFlyout
{
    private readonly LeftoverCleanupService _cleanup;
    private readonly IIgnoredAppStore _ignoredApps;
    private readonly IToastService _toasts;
    private readonly IAppIconLoader? _iconLoader;

    public DetectionFlyout(LeftoverCleanupService cleanup, IIgnoredAppStore ignoredApps, IToastService toasts, IAppIconLoader? iconLoader = null)
    {
        _cleanup = cleanup;
        _ignoredApps = ignoredApps;
        _toasts = toasts;
        _iconLoader = iconLoader;
    }

    public void Show(OutsideUninstallDetection detection, bool isPreview = false)
    {
        // Null only while the application shuts down, when there is nothing left to show on.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(() => Show(detection, isPreview));
            return;
        }

        var flyout = new DetectionFlyoutViewModel(detection, _cleanup, _ignoredApps, _toasts, isPreview, _iconLoader);
        var window = new DetectionFlyoutWindow { DataContext = flyout };
        Window? hiddenMain = null;

        flyout.CloseRequested += (_, _) => window.Close();
        // The review that follows may raise a UAC prompt, which should not sit behind the app
        // window; the window comes back when the flyout closes.
        flyout.HideRequested += (_, _) =>
        {
            if (Application.Current?.MainWindow is { IsVisible: true } main)
            {
                hiddenMain = main;
                main.Hide();
            }
        };
        window.Closed += (_, _) => hiddenMain?.Show();
        window.Show();
    }
}
