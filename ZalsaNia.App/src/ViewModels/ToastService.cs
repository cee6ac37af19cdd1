/*
 * Keeps a bindable list of toasts, each removed by its own timer, its dismiss command or its undo.
 * Show builds the commands first, then the ToastViewModel they capture, adds it to Items and
 * starts a one-shot dispatcher timer. ToastViewModel only holds one toast's text, kind and
 * commands, plus flags for binding.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;

namespace ZalsaNia.App.ViewModels;

public sealed class ToastService : IToastService
{
    /// <summary>
    /// Adds a toast and schedules its own removal after 4s. A toast with
    /// an undo action stays 7s to give the user time to catch up.
    /// </summary>
    public void Show(string title, string? sub = null, ToastKind kind = ToastKind.Info, Action? undo = null)
    {
        // Declared before the commands so their lambdas can capture it; it is assigned before it
        // is added to Items, so neither command can run while it is still null.
        ToastViewModel? toast = null;
        var dismiss = new RelayCommand(() => Items.Remove(toast!));
        var act = undo is null ? null : new RelayCommand(() => { Items.Remove(toast!); undo(); });
        toast = new ToastViewModel(title, sub, kind, act, dismiss);
        Items.Add(toast);

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(undo is null ? 4 : 7) };
        // Stopping the timer makes it fire once; if the toast was already dismissed or undone,
        // Remove finds nothing and changes nothing.
        timer.Tick += (_, _) => { timer.Stop(); Items.Remove(toast); };
        timer.Start();
    }

    public ObservableCollection<ToastViewModel> Items { get; } = new();
}

public sealed class ToastViewModel
{
    public ToastViewModel(string title, string? sub, ToastKind kind,
        CommunityToolkit.Mvvm.Input.IRelayCommand? undoCommand, CommunityToolkit.Mvvm.Input.IRelayCommand dismissCommand)
    {
        Title = title;
        Sub = sub;
        Kind = kind;
        UndoCommand = undoCommand;
        DismissCommand = dismissCommand;
    }

    public string Title { get; }
    public string? Sub { get; }
    public ToastKind Kind { get; }
    public CommunityToolkit.Mvvm.Input.IRelayCommand? UndoCommand { get; }
    public CommunityToolkit.Mvvm.Input.IRelayCommand DismissCommand { get; }

    public bool HasUndo => UndoCommand is not null;
    public bool IsSuccess => Kind == ToastKind.Success;
    public bool IsWarning => Kind == ToastKind.Warning;
}
