using ZalsaNia.Core.Workspaces;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// The recorded projects: the folders development tools create for projects by default, plus a plain
/// text file, one project folder per line, normally <c>project-roots.txt</c> in the program's data folder
/// (<c>%LOCALAPPDATA%\ZalsaNia</c>). Blank lines are skipped, a folder listed twice counts once, and a
/// missing or unreadable file adds no projects. The file is read afresh on every call, so an edit shows
/// at the next scan.
/// </summary>
public sealed class ProjectRootListFile : IProjectRootSource
{
    private readonly string _filePath;
    private readonly IReadOnlyList<string> _defaultRoots;

    public ProjectRootListFile(string filePath, IReadOnlyList<string> defaultRoots)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        _filePath = filePath;
        _defaultRoots = defaultRoots;
    }

    public IReadOnlyList<string> DiscoverRoots() =>
        _defaultRoots.Concat(ReadLines())
            .Select(line => Path.TrimEndingDirectorySeparator(line.Trim()))
            .Where(line => line.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private string[] ReadLines()
    {
        try
        {
            return File.ReadAllLines(_filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
