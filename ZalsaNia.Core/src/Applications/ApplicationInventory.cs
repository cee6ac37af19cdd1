/*
 * Builds installed-application records from registry values read under four Uninstall roots.
 * Enumerate walks Roots in order. For each root, ProjectRoot groups the reader's flat value stream
 * by direct child key and hands each group to Project, which either maps it to a record or drops
 * it. The child key name becomes the id, and the first record seen for an id is kept. Every call
 * re-reads through the reader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalsaNia.Core.Applications;

/// <summary>
/// Reads installed-application records out of the Windows Uninstall registry
/// branches. Stateless beyond the injected reader — it owns no snapshot or
/// lifecycle of its own.
/// </summary>
public sealed class ApplicationInventory
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UninstallPathWow = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Order matters: because Enumerate keeps the first record per id, a machine-wide entry hides a
    /// same-named WOW6432Node or per-user entry.
    /// </summary>
    private static readonly (RegistryHive Hive, string Root)[] Roots =
    {
        (RegistryHive.LocalMachine, UninstallPath),
        (RegistryHive.LocalMachine, UninstallPathWow),
        (RegistryHive.CurrentUser, UninstallPath),
        (RegistryHive.CurrentUser, UninstallPathWow),
    };

    private readonly ZalsaNia.Core.Abstractions.IRegistryReader _reader;

    public ApplicationInventory(ZalsaNia.Core.Abstractions.IRegistryReader reader) => _reader = reader;

    public IReadOnlyList<InstalledApplication> Enumerate()
    {
        // Deduplicate by id because several branches can expose the same
        // installation.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var applications = new List<InstalledApplication>();
        foreach (var (hive, root) in Roots)
        {
            foreach (var application in ProjectRoot(hive, root))
            {
                // The set ignores case, so a key "Foo" under LocalMachine also hides "FOO" under
                // CurrentUser.
                if (seen.Add(application.Id))
                {
                    applications.Add(application);
                }
            }
        }

        return applications;
    }

    private IEnumerable<InstalledApplication> ProjectRoot(RegistryHive hive, string root)
    {
        // Collapse the flat value stream into one bag per direct child key;
        // values of deeper subkeys are ignored.
        var bags = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in _reader.Enumerate(hive, root))
        {
            var childName = DirectChild(root, entry.KeyPath);
            // Values on the root key itself, on deeper subkeys or outside the root give a null
            // child, and entries without a value name are dropped too.
            if (childName is null || entry.ValueName is null)
            {
                continue;
            }

            if (!bags.TryGetValue(childName, out var values))
            {
                bags[childName] = values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            // A repeated value name overwrites the earlier one, so the last one the reader yields
            // wins.
            values[entry.ValueName] = entry.Data;
        }

        foreach (var (appId, values) in bags)
        {
            if (Project(appId, values) is { } application)
            {
                yield return application;
            }
        }
    }

    private static InstalledApplication? Project(string appId, Dictionary<string, string> values)
    {
        // Absent names return null, so optional record fields stay null rather than empty.
        string? Value(string name) => values.TryGetValue(name, out var raw) ? raw : null;

        var displayName = Value("DisplayName");
        // SystemComponent must be exactly the string "1" to hide an entry; "0", "01" or a missing
        // value keep it.
        if (string.IsNullOrWhiteSpace(displayName) || Value("SystemComponent") == "1")
        {
            return null;
        }

        return new InstalledApplication(
            Id: appId,
            DisplayName: displayName,
            Publisher: Value("Publisher"),
            DisplayVersion: Value("DisplayVersion"),
            InstallLocation: Value("InstallLocation"),
            UninstallString: Value("UninstallString"),
            QuietUninstallString: Value("QuietUninstallString"),
            EstimatedSizeBytes: ParseSizeKb(Value("EstimatedSize")),
            InstallDate: ParseInstallDate(Value("InstallDate")))
        {
            // AppIconSource.For reads this first and falls back to the uninstaller executable when
            // it is blank.
            DisplayIcon = Value("DisplayIcon"),
        };
    }

    private static long? ParseSizeKb(string? raw)
    {
        // EstimatedSize is in kilobytes; normalise to bytes for display.
        return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var kb) && kb > 0
            ? kb * 1024
            : null;
    }

    private static DateOnly? ParseInstallDate(string? raw)
    {
        // Only the exact eight-digit form parses; a value with separators, extra text or fewer
        // digits yields null.
        return DateOnly.TryParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
    }

    private static string? DirectChild(string root, string keyPath)
    {
        // With root "A\B", key "A\B\App" gives "App", while "A\B", "A\B\" and "A\BX\App" give
        // null.
        if (keyPath.Length <= root.Length + 1
            || !keyPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            || keyPath[root.Length] != '\\')
        {
            return null;
        }

        var remainder = keyPath[(root.Length + 1)..];
        // "A\B\App\Sub" is a grandchild, so it is rejected here.
        return remainder.Contains('\\') ? null : remainder;
    }
}
