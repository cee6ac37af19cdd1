/*
 * Confirms deleting one described quarantine entry, or deleting all entries given their count.
 */
namespace ZalsaNia.App.ViewModels;

public interface IQuarantineDialogs
{
    Task<bool> ConfirmDeleteAsync(string description);
    Task<bool> ConfirmDeleteAllAsync(int count);
}
