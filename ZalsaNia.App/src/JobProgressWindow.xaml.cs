using System.Windows;

namespace ZalsaNia.App;

/// <summary>
/// The shared progress screen: the running steps and bar of a JobProgressViewModel (its
/// DataContext), then its result once the job is complete. The host creates it, sets DataContext
/// and Owner, and shows it modal or not.
/// </summary>
public partial class JobProgressWindow : Window
{
    public JobProgressWindow() => InitializeComponent();

    /// <summary>
    /// Close rather than DialogResult, which would throw on a window shown without ShowDialog.
    /// </summary>
    private void Done(object sender, RoutedEventArgs e) => Close();
}
