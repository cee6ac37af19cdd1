using System.ComponentModel;
using System.Windows;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core;
using ZalsaNia.Core.Snapshots;

namespace ZalsaNia.App;

/// <summary>
/// Runs the monitor wizard: a baseline snapshot, the user's install, then the capture of what
/// changed. It starts the run when shown and closes when the run ends early; a completed run stays
/// open on its summary until Done.
/// </summary>
public partial class MonitorWizardWindow : Window
{
    private readonly Func<CancellationToken, Task<SystemSnapshot>> _captureBaseline;
    private readonly Func<SystemSnapshot, CancellationToken, Task<MonitorTraceResult>> _captureChanges;
    private bool _runEnded;
    private bool _closing;

    public MonitorWizardWindow(
        Func<CancellationToken, Task<SystemSnapshot>> captureBaseline,
        Func<SystemSnapshot, CancellationToken, Task<MonitorTraceResult>> captureChanges)
    {
        _captureBaseline = captureBaseline;
        _captureChanges = captureChanges;
        InitializeComponent();
        ViewModel = new MonitorWizardViewModel();
        DataContext = ViewModel;
        ViewModel.CloseRequested += OnCloseRequested;
        Loaded += OnLoaded;
    }

    public MonitorWizardViewModel ViewModel { get; }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        await ViewModel.RunAsync(_captureBaseline, _captureChanges);
    }

    /// <summary>
    /// Raised when the run ends without completing. It can be raised from inside OnClosing (a
    /// cancel resumes the run at once), when the window is already on its way out.
    /// </summary>
    private void OnCloseRequested()
    {
        _runEnded = true;
        if (!_closing)
            Close();
    }

    private void Done(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsComplete)
            Close();
        else
            ViewModel.ConfirmInstalled();
    }

    /// <summary>The window closes once the run has stopped, through CloseRequested.</summary>
    private void CancelRun(object sender, RoutedEventArgs e) => ViewModel.Cancel();

    /// <summary>
    /// Closing from the title bar cancels a run still in progress. Once the change capture has
    /// begun it cannot be cancelled, so the window stays until it finishes.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        var running = !_runEnded && !ViewModel.IsComplete;
        if (running && !ViewModel.CanCancel)
        {
            e.Cancel = true;
            return;
        }

        _closing = true;
        if (running)
            ViewModel.Cancel();
    }
}
