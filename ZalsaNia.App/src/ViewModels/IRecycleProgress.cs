/*
 * Runs recycle bin work that returns bytes, under a progress display for an item count.
 */
namespace ZalsaNia.App.ViewModels;

public interface IRecycleProgress
{
    Task RunAsync(int itemCount, Func<Task<long>> work);
}
