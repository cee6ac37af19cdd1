namespace ZalsaNia.Core.Autoruns;

/// <summary>
/// Picks the file an autorun's icon is taken from, so the startup list and the uninstall list show the same picture for the same program.
/// </summary>
public static class StartupIconSource
{
    private static readonly string[] IconExtensions = [".exe", ".lnk", ".ico", ".dll"];

    /// <summary>The file that holds the icon an autorun row is drawn with.</summary>
    /// <param name="entry">The autorun entry whose command the icon comes out of.</param>
    public static string? For(AutorunEntry entry) => Resolve((entry ?? throw new ArgumentNullException(nameof(entry))).Command);

    /// <summary>The file an item's icon comes out of, or <c>null</c> when it has none.</summary>
    /// <remarks>
    /// Only a service carries the executable in <see cref="StartupItem.Detail" />; other items are drawn with the generic glyph.
    /// </remarks>
    /// <param name="item">The startup item whose detail the icon comes out of.</param>
    public static string? For(StartupItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Non-service items return null here and fall back to the generic glyph.
        return item.Kind is not StartupItemKind.Service ? null : Resolve(item.Detail);
    }

    private static string? Resolve(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        var trimmed = command.Trim();

        // A Run value can hold an NT-style path (\??\C:\Program Files\Sublime Text\sublime_text.exe) that the icon loader cannot open as it is.
        if (trimmed.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            // Dropping the four-character prefix leaves the plain drive path, e.g. "C:\Program
            // Files\Sublime Text\sublime_text.exe".
            trimmed = trimmed[4..];
        }

        // An unquoted command that ends in an icon-bearing extension is already the path; anything else goes through the command splitter.
        if (trimmed.Length > 0 && trimmed[0] != '"' && IconExtensions.Any(ext => trimmed.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
        {
            return trimmed;
        }

        // A command the splitter cannot parse, or one that yields a blank executable, has no icon
        // file.
        return UninstallCommand.Parse(trimmed)?.Executable is { } executable && !string.IsNullOrWhiteSpace(executable) ? executable : null;
    }
}
