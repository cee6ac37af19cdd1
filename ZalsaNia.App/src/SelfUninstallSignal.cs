using ZalsaNia.App.ViewModels;

namespace ZalsaNia.App;

/// <summary>
/// A count of open holds rather than a flag, so overlapping sessions nest and the signal stays up
/// until the last one is disposed.
/// </summary>
public sealed class SelfUninstallSignal : ISelfUninstallSignal
{
    private int _holds;

    public bool InProgress => Volatile.Read(ref _holds) > 0;

    public IDisposable Begin()
    {
        Interlocked.Increment(ref _holds);
        return new Hold(this);
    }

    /// <summary>Releases its hold on the first disposal only.</summary>
    private sealed class Hold(SelfUninstallSignal signal) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                Interlocked.Decrement(ref signal._holds);
            }
        }
    }
}
