using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Platform.Windows;

/// <summary>The machine's clock, in UTC.</summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
