namespace ZalsaNia.Core.Autoruns;

/// <summary>Where a startup item is registered.</summary>
public enum StartupItemKind
{
    /// <summary>
    /// Explicit values pin each member's number independent of declaration order.
    /// </summary>
    Service = 0,
    ScheduledTask = 1,
}
