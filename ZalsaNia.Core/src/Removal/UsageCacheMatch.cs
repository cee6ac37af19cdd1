namespace ZalsaNia.Core.Removal;

/// <summary>How a path came to be referenced in a Microsoft usage cache.</summary>
public enum UsageCacheMatch
{
    /// <summary>A recorded open file or save location pointed at the path itself.</summary>
    ReferencedPath = 0,

    /// <summary>A shortcut's stored metadata pointed at the path.</summary>
    ShortcutCache = 1,
}
