namespace ZalsaNia.App.ViewModels;

public interface IUninstallProgress
{
    /// <param name="forced">Forced windows carry a timeout, so they get the time-boxed copy.</param>
    Task<T> RunAsync<T>(string appName, bool forced, Func<Task<T>> work);
}
