/*
 * Confirms a junk clean, given the item count and the total bytes.
 */
namespace ZalsaNia.App.ViewModels;

public interface IJunkDialogs
{
    Task<bool> ConfirmCleanAsync(int count, long bytes);
}
