/*
 * Two switches: one watches for outside uninstalls, and one shows the detection flyout.
 */
namespace ZalsaNia.App.ViewModels;

public interface IMonitoringSettings
{
    bool WatchOutsideUninstalls { get; set; }
    bool ShowDetectionFlyout { get; set; }
}
