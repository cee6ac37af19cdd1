/*
 * Runs a junk clean under a progress display and hands back its result.
 */
using ZalsaNia.Core.Junk;

namespace ZalsaNia.App.ViewModels;

public interface IJunkProgress
{
    Task<JunkCleanResult> RunAsync(int itemCount, Func<Task<JunkCleanResult>> work);
}
