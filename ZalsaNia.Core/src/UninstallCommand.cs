namespace ZalsaNia.Core;

/// <summary>
/// A command line split into the program it runs and the arguments it passes, as Windows stores them in
/// UninstallString, Run values and service image paths. Nothing is expanded: a %VARIABLE% stays as written,
/// and the arguments keep their own quoting.
/// </summary>
public sealed record UninstallCommand(string Executable, string? Arguments)
{
    // An unquoted path may hold spaces ("C:\Program Files\X\unins000.exe /S"), so the executable ends
    // after the first of these extensions that is followed by a space or the end.
    private static readonly string[] ProgramExtensions = [".exe", ".com", ".bat", ".cmd", ".sys"];

    /// <summary>Splits a command line; null for a blank one or an opening quote that is never closed.</summary>
    public static UninstallCommand? Parse(string? commandLine) => Parse(commandLine, null);

    /// <summary>
    /// Splits a command line, using <paramref name="fileExists"/> to find where an unquoted executable
    /// with spaces ends: the shortest prefix that names an existing file wins.
    /// </summary>
    public static UninstallCommand? Parse(string? commandLine, Func<string, bool>? fileExists)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
            return null;

        var text = commandLine.Trim();
        // The NT prefix "\??\" in front of a drive path is not part of the file's name.
        if (text.StartsWith(@"\??\", StringComparison.Ordinal))
            text = text[4..].TrimStart();
        if (text.Length == 0)
            return null;

        if (text[0] == '"')
        {
            var close = text.IndexOf('"', 1);
            if (close < 0)
                return null;
            var quoted = text[1..close].Trim();
            return quoted.Length == 0 ? null : new UninstallCommand(quoted, ArgumentsAfter(text, close + 1));
        }

        if (fileExists is not null)
        {
            for (var i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && !char.IsWhiteSpace(text[i]))
                    continue;
                var candidate = text[..i];
                if (candidate.Length > 0 && fileExists(candidate))
                    return new UninstallCommand(candidate, ArgumentsAfter(text, i));
            }
        }

        var end = ExtensionEnds(text).FirstOrDefault();
        if (end > 0)
            return new UninstallCommand(text[..end], ArgumentsAfter(text, end));

        var space = text.IndexOfAny([' ', '\t']);
        return space < 0
            ? new UninstallCommand(text, null)
            : new UninstallCommand(text[..space], ArgumentsAfter(text, space));
    }

    // Positions just past a program extension that ends the path, in order.
    private static IEnumerable<int> ExtensionEnds(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            foreach (var ext in ProgramExtensions)
            {
                var end = i + ext.Length;
                if (end <= text.Length
                    && string.Compare(text, i, ext, 0, ext.Length, StringComparison.OrdinalIgnoreCase) == 0
                    && (end == text.Length || char.IsWhiteSpace(text[end])))
                {
                    yield return end;
                }
            }
        }
    }

    private static string? ArgumentsAfter(string text, int index)
    {
        var rest = text[index..].TrimStart();
        return rest.Length == 0 ? null : rest;
    }
}
