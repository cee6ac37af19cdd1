using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// The Startup screen's own view model — one shared view slot for two
/// view models, <see cref="AutorunViewModel"/> (the Apps list) and
/// <see cref="StartupItemsViewModel"/> (the Services &amp; Tasks list).
/// The toolbar's Apps|Services+Tasks choice is this object's
/// <see cref="ShowApps"/>/<see cref="ShowServices"/> pair.
///
/// Each child keeps its own list state — only the choice of which one's
/// drawn lives here, and one shared LoadCommand loads both.
/// </summary>
public sealed partial class StartupViewModel : ObservableObject
{
    public StartupViewModel(AutorunViewModel autoruns, StartupItemsViewModel services)
    {
        Autoruns = autoruns;
        Services = services;
    }

    public AutorunViewModel Autoruns { get; }
    public StartupItemsViewModel Services { get; }

    /// <summary>
    /// The single bindable choice the toolbar shares — true for
    /// Services, false for Apps. Switching it changes only which child
    /// is shown, not a data reload.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowApps))]
    private bool _showServices;

    public bool ShowApps => !ShowServices;

    [RelayCommand]
    private void SelectApps() => ShowServices = false;

    [RelayCommand]
    private void SelectServices() => ShowServices = true;

    [RelayCommand]
    private async Task Load()
    {
        // Sequential, not Task.WhenAll — running them one after the
        // other keeps each one's own error handling simple.
        await SafeLoad(Autoruns.LoadCommand.ExecuteAsync(null), "autorun apps");
        // Runs even if the apps load failed, because SafeLoad swallows and logs that failure.
        await SafeLoad(Services.LoadCommand.ExecuteAsync(null), "services & tasks");
    }

    private static async Task SafeLoad(Task load, string what)
    {
        // The load has already started when passed in; awaiting here only observes its outcome.
        try { await load; }
        catch (Exception ex)
        {
            // A guard so one page's load failing can't stop the other's
            // from ever being attempted.
            Log.Error(ex, "Startup screen: loading {What} failed", what);
        }
    }
}
