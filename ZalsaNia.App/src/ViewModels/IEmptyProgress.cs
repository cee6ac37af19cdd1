/*
 * Runs byte-returning work behind a progress display, using the given copy and item count.
 */
namespace ZalsaNia.App.ViewModels;

public interface IEmptyProgress
{
    Task RunAsync(EmptyProgressCopy copy, int itemCount, Func<Task<long>> work);
}
