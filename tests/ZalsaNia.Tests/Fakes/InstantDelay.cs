using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Tests;

/// <summary>Stands in for TaskDelay: returns at once and only adds up the time it was asked to wait.</summary>
internal sealed class InstantDelay : IDelay
{
    public TimeSpan Waited { get; private set; }

    public Task WaitAsync(TimeSpan duration, CancellationToken ct = default)
    {
        Waited += duration;
        return Task.CompletedTask;
    }
}
