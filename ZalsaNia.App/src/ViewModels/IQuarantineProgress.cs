/*
 * Runs quarantine work under a progress display and returns the resulting uninstall report.
 */
using ZalsaNia.Core;

namespace ZalsaNia.App.ViewModels;

public interface IQuarantineProgress
{
    Task<UninstallReport> RunAsync(int itemCount, Func<Task<UninstallReport>> work);
}
