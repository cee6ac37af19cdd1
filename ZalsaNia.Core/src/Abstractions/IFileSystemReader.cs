namespace ZalsaNia.Core.Abstractions;

/// <summary>
/// Read-only file system surface handed to detection plugins. Plugins must locate what they need
/// through this interface rather than reaching for <c>System.IO</c> directly, keeping path access
/// corroborated, testable and scoped.
/// </summary>
public interface IFileSystemReader
{
    /// <summary>
    /// This walks the full subtree under rootPath, and callers filter directories themselves.
    /// </summary>
    IEnumerable<FileSystemEntry> Enumerate(string rootPath);
    bool Exists(string path);
    /// <summary>
    /// Unlike Enumerate, this covers only the immediate children.
    /// </summary>
    IEnumerable<FileSystemEntry> EnumerateChildren(string path);
    /// <summary>
    /// Null signals the text could not be read, so callers treat it as absent.
    /// </summary>
    string? TryReadText(string path);
}
