namespace ZalsaNia.App.ViewModels;

public interface ISelfUninstallSignal
{
    /// <summary>Hold for the duration of a session that may end in <c>SelfUninstaller</c>.</summary>
    IDisposable Begin();
    /// <summary>
    /// Lets other components hold back while a self-uninstall may be under way.
    /// </summary>
    bool InProgress { get; }
}
