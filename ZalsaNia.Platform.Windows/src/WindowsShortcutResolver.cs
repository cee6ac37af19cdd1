using System;
using System.Runtime.InteropServices;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// Resolves the executable target of a .lnk shortcut via WScript.Shell COM automation.
/// Returns null on any failure.
/// </summary>
public sealed class WindowsShortcutResolver : IShortcutResolver
{
    public string? ResolveTarget(string shortcutPath)
    {
        if (string.IsNullOrWhiteSpace(shortcutPath))
        {
            return null;
        }

        dynamic? shell = null;
        dynamic? shortcut = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                return null;
            }

            // Late-bound COM call through dynamic; any failure here, including a missing method,
            // ends in the catch and yields null.
            shell = Activator.CreateInstance(shellType);

            shortcut = shell!.CreateShortcut(shortcutPath);
            string? target = shortcut.TargetPath;
            // Whitespace-only targets are reported as null, so callers see one result for "no
            // target".
            return string.IsNullOrWhiteSpace(target) ? null : target;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Both COM objects are released here rather than left to finalization.
            if (shortcut is not null) Marshal.ReleaseComObject((object)shortcut);
            if (shell is not null) Marshal.ReleaseComObject((object)shell);
        }
    }
}
