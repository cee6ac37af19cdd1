/*
 * Finds file paths that Windows Installer component registrations attribute to two or more
 * installations. It reads every value under the machine-wide and per-user installer roots and
 * keeps those whose key lies below a Components segment. It then reduces the value data to a
 * drive-rooted path and collects the distinct value names for each path, ignoring case.
 */
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Removal;

public sealed class MsiComponentSource : ISharedComponentSource
{
    private const string ComponentsSegment = @"\Components\";

    private static readonly (RegistryHive Hive, string KeyPath)[] ComponentRoots =
    {
        (RegistryHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData"),
        (RegistryHive.CurrentUser,
            @"SOFTWARE\Microsoft\Installer\Components"),
    };

    private IRegistryReader _registry;
    public MsiComponentSource(IRegistryReader registry)
    {
        _registry = registry;
    }

    public IEnumerable<string> SharedFilePaths()
    {
        var installationsByFilePath = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (hive, keyPath) in ComponentRoots)
        {
            foreach (var entry in this._registry.Enumerate(hive, keyPath))
            {
                var valueName = entry.ValueName;
                if (valueName is null || valueName.Length == 0)
                    continue;
                if (!entry.KeyPath.Contains(ComponentsSegment, StringComparison.OrdinalIgnoreCase))
                    continue;
                var normalized = NormalizeKeyPath(entry.Data);
                if (normalized is null)
                    continue;
                if (!installationsByFilePath.TryGetValue(normalized, out var installationIds))
                    installationsByFilePath[normalized] = installationIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                installationIds.Add(valueName);
            }
        }

        // A path referenced by a single value name is not shared. Names are counted as a set, so
        // one name listed under several components still counts once; two names referencing
        // C:\Lib\a.dll yield that path once.
        return installationsByFilePath
            .Where(kv => kv.Value.Count >= 2)
            .Select(kv => kv.Key);
    }

    private static string? NormalizeKeyPath(string? data)
    {
        // Only data starting with letter, colon, backslash is kept, such as C:\x.dll; anything
        // else returns null and is skipped. Any '?' characters are then removed, so C:\a?b.dll
        // becomes C:\ab.dll.
        if (string.IsNullOrEmpty(data) || data.Length < 3 || !char.IsLetter(data[0]) || data[1] != ':' || data[2] != '\\')
            return null;

        if (!data.Contains('?'))
            return data;

        return data.Replace("?", string.Empty);
    }
}
