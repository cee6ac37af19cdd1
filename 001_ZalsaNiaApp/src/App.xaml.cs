using System.Windows;

namespace ZalsaNia.App;

/// <summary>
/// The program's entry point. There is no StartupUri: start-up decides in code what to build and
/// which window, if any, to open.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
    }
}
