/*
 * Code-behind for a WPF user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace ZalsaNia.App.Screens;

public partial class MonitoredScreen : UserControl
{
    public MonitoredScreen()
    {
        InitializeComponent();
    }
}
