using System.Windows;

namespace ZalsaNia.App;

/// <summary>
/// The last look before a removal: what goes to the quarantine, counted by kind and confidence and
/// listed by kind. DataContext is a RemovalBreakdownViewModel; only OK returns true from ShowDialog.
/// </summary>
public partial class RemovalBreakdownWindow : Window
{
    public RemovalBreakdownWindow() => InitializeComponent();

    /// <summary>
    /// Setting DialogResult closes the modal window; Cancel needs no handler because IsCancel
    /// closes it with a false result.
    /// </summary>
    private void Ok(object sender, RoutedEventArgs e) => DialogResult = true;
}
