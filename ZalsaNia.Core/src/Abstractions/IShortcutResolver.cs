namespace ZalsaNia.Core.Abstractions;

/// <summary>
/// Surface over the platform's shell-link (.lnk) parser. Core stays free of any Windows API.
/// Implementations return null when the shortcut cannot be read, and must never throw — a single broken
/// shortcut must not tear down the whole scan.
/// </summary>
public interface IShortcutResolver
{
    /// <summary>
    /// Null covers both unreadable shortcuts and shortcuts with no target.
    /// </summary>
    string? ResolveTarget(string shortcutPath);
}
