namespace ZalsaNia.Core.Detection;

/// <summary>
/// Surface over a native registry-key change watcher. Core stays free of any Windows API — the concrete
/// implementation lives in the desktop adapter. Notifications are best-effort and may arrive on a background
/// thread; the consumer schedules the refresh itself rather than trusting delivery ordering.
/// </summary>
public interface IUninstallEventSource : IDisposable
{
    /// <summary>
    /// This may fire on a background thread, so handlers must marshal work themselves.
    /// </summary>
    event EventHandler? Changed;
    void Start();
    void Stop();
}
