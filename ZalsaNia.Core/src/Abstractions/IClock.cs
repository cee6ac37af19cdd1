namespace ZalsaNia.Core.Abstractions;

/// <summary>Abstracts UTC time so artifact timestamps are deterministic under test.</summary>
public interface IClock
{
    /// <summary>
    /// Implementations report UTC, so no local offset leaks into timestamps.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
