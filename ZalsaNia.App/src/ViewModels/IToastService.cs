/*
 * Exposes toasts as an observable collection; Show takes an optional subtitle, kind and undo
 * action.
 */
using System.Collections.ObjectModel;

namespace ZalsaNia.App.ViewModels;

public interface IToastService
{
    ObservableCollection<ToastViewModel> Items { get; }
    void Show(string title, string? sub = null, ToastKind kind = ToastKind.Info, Action? undo = null);
}
