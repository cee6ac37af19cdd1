using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Mru;

/// <summary>Whether to remove only the newest path instance, or every MRU value (order and <c>MRUList</c> included).</summary>
public enum MruScope
{
    /// <summary>
    /// DirectValues touches only the newest instance. AllValues also rewrites the ordering.
    /// </summary>
    DirectValues = 0,
    AllValues = 1,
}
