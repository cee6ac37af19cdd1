using System.Windows;

namespace ZalsaNia.App;

/// <summary>
/// The leftover review after an uninstall. DataContext is a LeftoverReviewViewModel; OK returns
/// true from ShowDialog, and the caller then reads the ticked actions, which may be none.
/// </summary>
public partial class LeftoverReviewWindow : Window
{
    public LeftoverReviewWindow() => InitializeComponent();

    /// <summary>
    /// Setting DialogResult closes the modal window; Cancel needs no handler because IsCancel
    /// closes it with a false result.
    /// </summary>
    private void Ok(object sender, RoutedEventArgs e) => DialogResult = true;
}
