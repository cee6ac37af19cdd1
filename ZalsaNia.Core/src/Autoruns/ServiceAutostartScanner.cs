using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Autoruns;

/// <summary>
/// Reads which third-party Windows services are set to start automatically: the CurrentControlSet\Services keys whose Start is Automatic or Disabled,
/// with an ImagePath outside the Windows directory.
/// </summary>
public sealed class ServiceAutostartScanner
{
    private readonly IRegistryReader _registry;
    private readonly ServiceScanOptions _options;

    /// <summary>
    /// Opens a scanner over the machine's registry.
    /// </summary>
    /// <param name="registry">The reader the services key is read from.</param>
    /// <param name="options">The Windows directory to leave out of the list.</param>
    public ServiceAutostartScanner(IRegistryReader registry, ServiceScanOptions options)
    {
        _registry = registry;
        _options = options;
    }

    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
    private const int StartAutomatic = 2;
    private const int StartDisabled = 4;

    private readonly record struct ServiceValues(string? Start, string? DisplayName, string? ImagePath);

    /// <summary>Lists third-party services that start automatically or were switched off, enabled when they start automatically.</summary>
    public IReadOnlyList<StartupItem> List()
    {
        // Each service's values arrive one at a time and are folded into one record per service
        // name.
        var services = new Dictionary<string, ServiceValues>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in _registry.Enumerate(RegistryHive.LocalMachine, ServicesKey))
        {
            // Only values directly in a service key count; those in subkeys such as Parameters are
            // dropped here.
            if (DirectServiceName(value.KeyPath) is not { } service || value.ValueName is not { } valueName)
            {
                continue;
            }

            var current = services.GetValueOrDefault(service);
            // Value names are matched case-insensitively; unrelated values leave the record
            // unchanged.
            services[service] = valueName.ToLowerInvariant() switch
            {
                "start" => current with { Start = value.Data },
                "displayname" => current with { DisplayName = value.Data },
                "imagepath" => current with { ImagePath = value.Data },
                _ => current,
            };
        }

        var items = new List<StartupItem>();
        foreach (var (service, values) in services)
        {
            // A missing or non-numeric Start drops the service, as does any start type other than
            // 2 (Automatic) or 4 (Disabled).
            if (!int.TryParse(values.Start, out var start)
                || start is not (StartAutomatic or StartDisabled)
                || !IsThirdParty(values.ImagePath))
            {
                continue;
            }

            // A display name starting with '@' is an indirect resource reference, not readable
            // text, so the service key name is shown instead.
            var name = !string.IsNullOrWhiteSpace(values.DisplayName) && !values.DisplayName!.StartsWith('@')
                ? values.DisplayName!
                : service;
            // Enabled is true only for Automatic; a Disabled service is still listed so it can be
            // switched back on.
            items.Add(new StartupItem(service, name, StartupItemKind.Service, IsEnabled: start is StartAutomatic, values.ImagePath ?? string.Empty));
        }

        return items;
    }

    private bool IsThirdParty(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return false;
        }

        // A path still holding an unexpanded environment variable cannot be compared with the
        // Windows directory, so it is not counted as third-party.
        var executable = ServiceImagePath.Executable(imagePath);
        if (executable is null || executable.Contains('%'))
        {
            return false;
        }

        // Only drive-letter paths such as "C:\..." are kept; relative and system-relative image
        // paths are left out.
        if (executable.Length < 3 || executable[1] != ':')
        {
            return false;
        }

        // A trailing separator is forced so "C:\Windows" does not also exclude
        // "C:\WindowsApps\...".
        var windows = _options.WindowsDirectory.TrimEnd('\\') + '\\';
        return !executable.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
    }

    private static string? DirectServiceName(string keyPath)
    {
        if (!keyPath.StartsWith(ServicesKey + @"\", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The part after "Services\" must be a single key name; deeper paths return null.
        var name = keyPath[(ServicesKey.Length + 1)..];
        return name.Length > 0 && !name.Contains('\\') ? name : null;
    }
}

/// <summary>What <see cref="ServiceAutostartScanner" /> needs.</summary>
/// <param name="WindowsDirectory">Services whose ImagePath is under this directory are part of Windows and are left out of the list.</param>
public sealed record ServiceScanOptions(string WindowsDirectory);
