/*
 * Severity of a toast: info, success or warning.
 */
namespace ZalsaNia.App.ViewModels;

public enum ToastKind
{
    Info,
    Success,
    Warning
}
