using System.Windows;

namespace ZalsaNia.App;

/// <summary>
/// The outside-uninstall flyout: a small topmost window in the bottom-right corner of the work
/// area that does not take the focus from whatever the user is doing.
/// </summary>
public partial class DetectionFlyoutWindow : Window
{
    public DetectionFlyoutWindow()
    {
        InitializeComponent();
        // The height follows the content, so the window is placed again whenever it changes to
        // keep its bottom edge in the corner.
        SizeChanged += (_, _) => PlaceInCorner();
    }

    private void PlaceInCorner()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - 12;
        Top = area.Bottom - ActualHeight - 12;
    }
}
