/*
 * Code-behind for a WPF user control whose row checkboxes toggle on press rather than release.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalsaNia.App.Screens;

public partial class DeepCleanScreen : UserControl
{
    public DeepCleanScreen()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Flips an enabled checkbox on mouse-down and marks the event handled, so the default click
    /// toggle does not flip it back.
    /// </summary>
    private void RowCheck_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is CheckBox cb && cb.IsEnabled)
        {
            cb.IsChecked = !(cb.IsChecked == true);
            e.Handled = true;
        }
    }
}
