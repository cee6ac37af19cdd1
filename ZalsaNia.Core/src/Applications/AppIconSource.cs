using System;
using System.IO;

namespace ZalsaNia.Core.Applications;

public static class AppIconSource
{
    /// <summary>Icon file for the list row: the DisplayIcon value when set,
    /// otherwise the uninstaller executable, unless that is msiexec or
    /// rundll.</summary>
    public static string? For(InstalledApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);
        // A non-blank DisplayIcon is returned as it stands, trimmed, without any check that the
        // file exists.
        if (!string.IsNullOrWhiteSpace(app.DisplayIcon))
        {
            return app.DisplayIcon.Trim();
        }

        // The quiet uninstall string is preferred when present. If nothing parses to an .exe, the
        // row gets no icon.
        var executable = UninstallCommand.Parse(app.QuietUninstallString ?? app.UninstallString)?.Executable;
        if (string.IsNullOrWhiteSpace(executable) || !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var name = Path.GetFileName(executable);
        // Generic hosts such as msiexec and rundll would show a system icon for unrelated apps, so
        // they give null instead.
        return name.StartsWith("msiexec", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("rundll", StringComparison.OrdinalIgnoreCase)
            ? null
            : executable;
    }
}
