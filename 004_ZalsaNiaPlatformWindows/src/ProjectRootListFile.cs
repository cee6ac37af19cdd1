using ZalsaNia.Core.Workspaces;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// The recorded projects are a plain text file, one project folder per line, normally
/// <c>project-roots.txt</c> in the program's data folder (<c>%LOCALAPPDATA%\ZalsaNia</c>). Blank lines
/// are skipped, a folder listed twice counts once, and a missing or unreadable file records no projects.
/// The file is read afresh on every call, so an edit shows at the next scan.
/// </summary>
public sealed class ProjectRootListFile : IProjectRootSource
{
    private readonly string _filePath;

    public ProjectRootListFile(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        _filePath = filePath;
    }

    public IReadOnlyList<string> DiscoverRoots()
    {
        try
        {
            return File.ReadAllLines(_filePath)
                .Select(line => Path.TrimEndingDirectorySeparator(line.Trim()))
                .Where(line => line.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
