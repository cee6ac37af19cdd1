/*
 * Asks to confirm removing the given number of safe-surfing items.
 */
namespace ZalsaNia.App.ViewModels;

public interface ISafeSurfingDialogs
{
    Task<bool> ConfirmRemoveAsync(int count);
}
