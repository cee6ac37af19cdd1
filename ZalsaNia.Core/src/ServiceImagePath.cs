namespace ZalsaNia.Core;

/// <summary>
/// The program file named by a service's ImagePath value, with quotes, arguments and a leading "\??\"
/// removed. Variables are not expanded and relative paths stay relative.
/// </summary>
public static class ServiceImagePath
{
    public static string? Executable(string imagePath) => UninstallCommand.Parse(imagePath)?.Executable;

    /// <summary>The program file's full path in backslash form, compared against an install folder.</summary>
    public static string? CommandRoot(string? data) =>
        string.IsNullOrWhiteSpace(data) ? null : Executable(data)?.Replace('/', '\\');
}
