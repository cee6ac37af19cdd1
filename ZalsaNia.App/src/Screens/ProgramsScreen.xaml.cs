/*
 * Code-behind that only loads this control's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace ZalsaNia.App.Screens;

public partial class ProgramsScreen : UserControl
{
    public ProgramsScreen()
    {
        InitializeComponent();
    }
}
