/*
 * Checks, creates, runs and removes a task that is registered to start at logon.
 */
namespace ZalsaNia.App.ViewModels;

public interface ILogonTaskRegistrar
{
    bool IsRegistered();
    void EnsureRegistered();
    bool RunNow();
    void Unregister();
}
