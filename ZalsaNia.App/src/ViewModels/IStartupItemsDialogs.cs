/*
 * Asks to confirm disabling one startup item, given its name and its kind.
 */
using ZalsaNia.Core.Autoruns;

namespace ZalsaNia.App.ViewModels;

public interface IStartupItemsDialogs
{
    Task<bool> ConfirmDisableAsync(string name, StartupItemKind kind);
}
