using System.Windows;
using ZalsaNia.App.ViewModels;

namespace ZalsaNia.App;

/// <summary>
/// The shell window: the navigation rail, the top bar, the toasts and the current screen, all
/// bound to <see cref="ShellViewModel"/>. Which screen view shows comes from the DataTemplates in
/// the XAML, keyed by the screen view model's type.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(ShellViewModel shell)
    {
        InitializeComponent();
        DataContext = shell;
    }
}
