/*
 * Clock returning one unchanging time: its default, or one a test sets.
 */
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Tests;

internal sealed class FixedClock : IClock
{
    public DateTimeOffset UtcNow { get; init; } = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
}
