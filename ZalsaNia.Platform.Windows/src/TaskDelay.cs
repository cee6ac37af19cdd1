using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Platform.Windows;

/// <summary>A real wait; cancelling ends it at once with an <see cref="OperationCanceledException"/>.</summary>
public sealed class TaskDelay : IDelay
{
    public Task WaitAsync(TimeSpan duration, CancellationToken ct = default) => Task.Delay(duration, ct);
}
