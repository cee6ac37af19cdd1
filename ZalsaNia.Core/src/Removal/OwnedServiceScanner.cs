/*
 * Finds Windows services whose program path lies inside an application's install folder and plans
 * removal of their registry entries. Scan first derives a usable install root. OwnedServiceNames
 * then matches each service's ImagePath against that root, and every entry under a matching
 * service key becomes a high-confidence RegistryRemoval. A missing, too shallow, '%'-containing or
 * excluded root yields an empty result.
 */
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Removal;

public sealed class OwnedServiceScanner
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
    private const int MinInstallLocationSegments = 3;

    private readonly IRegistryReader _registry;
    private readonly string[] _excludedRoots;

    public OwnedServiceScanner(
        IRegistryReader registry,
        IEnumerable<string>? excludedRoots = null)
    {
        _registry = registry;
        // Excluded roots are trimmed and stripped of trailing backslashes so that InstallRoot's
        // equality and prefix tests compare like with like. Null or blank entries are dropped.
        _excludedRoots = (excludedRoots ?? [])
            .Select(static r => r?.Trim().TrimEnd('\\'))
            .Where(static r => !string.IsNullOrEmpty(r))
            .Select(static r => r!)
            .ToArray();
    }

    public IReadOnlyList<RemovalAction> Scan(InstalledApplication application)
    {
        ArgumentNullException.ThrowIfNull(application);

        var root = InstallRoot(application);
        if (root is null)
            return Array.Empty<RemovalAction>();

        var builder = System.Collections.Immutable.ImmutableArray.CreateBuilder<RemovalAction>();
        foreach (var serviceName in OwnedServiceNames(root))
        {
            foreach (var serviceEntry in _registry.Enumerate(
                RegistryHive.LocalMachine,
                $@"{ServicesKey}\{serviceName}"))
            {
                builder.Add(new RegistryRemoval(
                    serviceEntry,
                    Confidence.High,
                    $"Windows service '{serviceName}' registered by this application (its program file is inside the app's install folder)."));
            }
        }

        return builder.ToImmutable();
    }

    private string? InstallRoot(InstalledApplication application)
    {
        var raw = application.InstallLocation;
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Surrounding whitespace and quotes are removed and forward slashes converted, so "
        // "C:/Apps/Tool/" " becomes C:\Apps\Tool.
        var trimmed = raw.Trim().Trim('"').Trim();
        var root = trimmed.Replace('/', '\\').TrimEnd('\\');
        if (root.Length == 0)
            return null;

        // Any root still containing '%' is rejected rather than matched literally.
        if (root.Contains('%'))
            return null;

        // At least three segments are required: C:\Apps\Tool passes, while C:\Program Files has
        // two and is rejected, so a broad folder cannot claim every service beneath it.
        var segments = root.Split('\\', System.StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < MinInstallLocationSegments)
            return null;

        // A root equal to or below an excluded root is refused. The appended backslash keeps
        // C:\Apps from excluding C:\AppsX.
        if (_excludedRoots.Any(r =>
            root.Equals(r, StringComparison.OrdinalIgnoreCase) ||
            root.StartsWith(r + @"\", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        return root;
    }

    private List<string> OwnedServiceNames(string root)
    {
        var names = new List<string>();
        // The trailing backslash makes the match folder-exact: root C:\Apps\Tool matches
        // C:\Apps\Tool\svc.exe but not C:\Apps\Tools\svc.exe.
        var prefix = root + @"\";

        foreach (var entry in _registry.Enumerate(RegistryHive.LocalMachine, ServicesKey))
        {
            if (!"ImagePath".Equals(entry.ValueName, StringComparison.OrdinalIgnoreCase))
                continue;

            // Only values directly on a service key count; ImagePath values in nested subkeys such
            // as Svc\Parameters are skipped.
            var serviceName = DirectServiceName(entry.KeyPath);
            if (serviceName is null)
                continue;

            var imageRoot = ServiceImagePath.CommandRoot(entry.Data);
            if (imageRoot is not null && imageRoot.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                names.Add(serviceName);
        }

        return names;
    }

    private static string? DirectServiceName(string keyPath)
    {
        var prefix = @"SYSTEM\CurrentControlSet\Services\";
        if (!keyPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;

        var tail = keyPath[prefix.Length..];
        if (tail.Length == 0 || tail.Contains('\\'))
            return null;

        return tail;
    }
}
