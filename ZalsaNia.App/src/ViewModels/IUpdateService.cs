/*
 * Runs an asynchronous check for a newer release of the application.
 */
namespace ZalsaNia.App.ViewModels;

public interface IUpdateService
{
    Task CheckForUpdatesAsync();
}
