/*
 * Shows a detected outside uninstall, optionally as a preview.
 */
using ZalsaNia.Core.Detection;

namespace ZalsaNia.App.ViewModels;

public interface IDetectionFlyout
{
    void Show(OutsideUninstallDetection detection, bool isPreview = false);
}
