using System;

namespace ZalsaNia.Core.Applications;

/// <summary>
/// Returns the most specific installed-app record whose InstallLocation contains
/// the given executable path. Used at HUNTER stage to name ORPHAN/PARTIAL
/// findings after catalogue identification has failed.
/// Pure domain logic over the injected <see cref="ApplicationInventory"/>.
/// </summary>
/// <remarks>
/// Stateless — owns no snapshot of its own; delegates to the inventory,
/// which re-enumerates the registry on each call.
/// </remarks>
public sealed class HunterResolver
{
    private readonly ApplicationInventory _inventory;

    // An install location is only trusted when it has at least this many
    // segments. Shorter roots (drive roots, "Program Files" itself) match far
    // too many unrelated executables to name a finding after.
    private const int MinInstallLocationSegments = 3;

    public HunterResolver(ApplicationInventory inventory) => _inventory = inventory;

    public InstalledApplication? ResolveByExecutablePath(string executablePath)
    {
        // Blank input returns null without reading the registry.
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return null;
        }

        var normalized = executablePath.Trim().Replace('/', '\\');
        // Longest matching location wins, so a nested install beats its parent folder. On equal
        // lengths the first app enumerated is kept.
        InstalledApplication? best = null;
        var bestLength = -1;

        foreach (var app in _inventory.Enumerate())
        {
            var location = app.InstallLocation?.Trim();
            if (string.IsNullOrEmpty(location) || !IsSpecificEnough(location))
            {
                continue;
            }

            // The trailing separator stops "C:\\App" from matching "C:\\App2\\x.exe". Forward
            // slashes become backslashes on both sides, so "C:/App" matches too.
            var normalizedLocation = location.Replace('/', '\\').TrimEnd('\\') + "\\";
            if (!normalized.StartsWith(normalizedLocation, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (normalizedLocation.Length > bestLength)
            {
                best = app;
                bestLength = normalizedLocation.Length;
            }
        }

        return best;
    }

    private static bool IsSpecificEnough(string path)
    {
        var trimmed = path.TrimEnd('\\', '/');
        // Example: "C:\\Program Files\\Vendor" splits into three segments and passes, while
        // "C:\\Program Files" has two and is rejected.
        var segments = trimmed.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        return segments.Length >= MinInstallLocationSegments;
    }
}
