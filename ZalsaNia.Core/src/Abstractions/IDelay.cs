namespace ZalsaNia.Core.Abstractions;

/// <summary>Abstracts elapsed-time waiting so retry loops run instantly under test.</summary>
public interface IDelay
{
    /// <summary>
    /// Cancellation should end the wait early rather than let it run its full duration.
    /// </summary>
    Task WaitAsync(TimeSpan duration, CancellationToken ct = default);
}
