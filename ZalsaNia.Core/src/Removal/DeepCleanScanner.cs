using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Applications;

namespace ZalsaNia.Core.Removal;

/// <summary>
/// Finds junk that is no longer attached to any application: dangling Add/Remove
/// Programs entries, autostart entries that point at nothing, abandoned data
/// folders, and shortcuts to vanished programs.
///
/// This is cleanup, not uninstallation — it never runs an Uninstall verb. Every
/// check is conservative: if the reference being judged is one Windows itself may
/// still be using, the item is skipped rather than flagged.
/// </summary>
public sealed class DeepCleanScanner
{
    public const string PlanId = "ZalsaNia Deep Clean";

    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UninstallPathWow = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    private static readonly (RegistryHive, string)[] UninstallRoots =
    {
        (RegistryHive.LocalMachine, UninstallPath),
        (RegistryHive.LocalMachine, UninstallPathWow),
        (RegistryHive.CurrentUser, UninstallPath),
    };

    private static readonly (RegistryHive, string)[] RunKeys =
    {
        (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
        (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"),
        (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"),
        (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce"),
        (RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
        (RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"),
    };

    /// <summary>
    /// Folder names directly under Program Files that Windows, .NET, or common
    /// tooling own. Orphan-folder detection skips these outright.
    /// </summary>
    private static readonly HashSet<string> ProtectedFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Common Files", "Microsoft", "Microsoft Shared", "Windows", "Windows Defender",
        "Windows Mail", "Windows Media Player", "Windows NT", "Windows Photo Viewer",
        "Windows Portable Devices", "Windows Sidebar", "WindowsApps", "WindowsPowerShell",
        "ModifiableWindowsApps", "Internet Explorer", "Reference Assemblies", "MSBuild",
        "dotnet", "Uninstall Information", "Application Verifier", "Temp", "Tmp",
        "Packages", "Google", "Mozilla", "Common", "desktop.ini", "ZalsaNia",
    };

    private const int MinNameLength = 3;

    private readonly IRegistryReader registry;
    private readonly IFileSystemReader fileSystem;
    private readonly ApplicationInventory inventory;
    private readonly SharedComponentGuard guard;
    private readonly DeepCleanOptions options;
    private readonly IShortcutResolver? shortcuts;

    public DeepCleanScanner(
        IRegistryReader registry,
        IFileSystemReader fileSystem,
        ApplicationInventory inventory,
        SharedComponentGuard guard,
        DeepCleanOptions options,
        IShortcutResolver? shortcuts = null)
    {
        this.registry = registry;
        this.fileSystem = fileSystem;
        this.inventory = inventory;
        this.guard = guard;
        this.options = options;
        this.shortcuts = shortcuts;
    }

    /// <summary>One read-only pass over every leftover kind; never modifies anything.</summary>
    public RemovalPlan Scan()
    {
        // The set is handed only to BrokenShortcuts, so a shortcut path reached through two
        // overlapping roots is offered once; OrphanFolders keeps its own set.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        RemovalAction[] parts =
        [
            .. DanglingUninstallKeys(),
            .. BrokenAutostartEntries(),
            .. OrphanFolders(),
            .. BrokenShortcuts(seen),
        ];
        ImmutableArray<RemovalAction> actions = parts.ToImmutableArray();
        // Every action, whatever its confidence, passes through the shared-component guard before
        // the plan is returned, so the guard can still drop or adjust items flagged here.
        return guard.Apply(new RemovalPlan(PlanId, actions));
    }

    /// <summary>
    /// Uninstall keys whose declared paths (InstallLocation, DisplayIcon,
    /// UninstallString) are all gone — the program no longer exists at all.
    /// </summary>
    private IEnumerable<RemovalAction> DanglingUninstallKeys()
    {
        foreach ((RegistryHive hive, string root) in UninstallRoots)
        {
            foreach ((string keyName, IReadOnlyList<RegistryEntry> values) in GroupByAppKey(hive, root))
            {
                // Keys without a display name or marked as system components are not user-visible
                // programs, so they are never judged.
                if (string.IsNullOrWhiteSpace(Field(values, "DisplayName")) ||
                    Field(values, "SystemComponent") == "1")
                {
                    continue;
                }

                List<string> referenced = ReferencedDirectories(values);
                if (referenced.Count == 0)
                {
                    // Without any path there is nothing to test, and flagging such a key would
                    // rest on no evidence at all.
                    continue; // keys with no path are not judgeable.
                }

                // One surviving directory is enough to keep the key: a half-removed program still
                // counts as present.
                if (referenced.Any(fileSystem.Exists))
                {
                    continue; // something is still there; not dangling.
                }

                // Every value of the key is offered separately, so removing them all clears the
                // whole per-application key.
                foreach (RegistryEntry entry in values)
                {
                    yield return new RegistryRemoval(entry, Confidence.High,
                        "Orphaned uninstall entry — its install folder and uninstaller are gone.");
                }
            }
        }
    }

    /// <summary>Startup entries whose target executable is gone, junk-shaped targets only.</summary>
    private IEnumerable<RemovalAction> BrokenAutostartEntries()
    {
        foreach ((RegistryHive hive, string key) in RunKeys)
        {
            foreach (RegistryEntry entry in registry.Enumerate(hive, key))
            {
                // Enumerate also yields values of subkeys below the Run key; only named values
                // directly in it are autostart entries, as AutorunScanner reads them.
                if (string.IsNullOrEmpty(entry.ValueName) || string.IsNullOrWhiteSpace(entry.Data) ||
                    !string.Equals(entry.KeyPath, key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string? executable = UninstallCommand.Parse(entry.Data)?.Executable;
                if (string.IsNullOrWhiteSpace(executable) ||
                    executable.Contains('%') || !HasDirectory(executable))
                {
                    continue;
                }

                if (!fileSystem.Exists(executable))
                {
                    yield return new RegistryRemoval(entry, Confidence.High,
                        "Autostart entry points to a program that no longer exists.");
                }
            }
        }
    }

    /// <summary>
    /// Directories directly under the configured roots that no installed application
    /// refers to. Low confidence by design: a folder name is a weak link to a product.
    /// </summary>
    private IEnumerable<RemovalAction> OrphanFolders()
    {
        // A default or empty array means no roots were configured, and the scan adds nothing
        // rather than guessing Program Files.
        if (options.OrphanFolderRoots.IsDefaultOrEmpty)
        {
            yield break; // opt-in: a caller must name the roots to search.
        }

        IReadOnlyList<InstalledApplication> apps = inventory.Enumerate();
        List<string> appNames = apps
            .Select(a => Normalize(a.DisplayName))
            .Where(n => n.Length >= MinNameLength)
            .ToList();
        HashSet<string> publishers = apps
            .Select(a => Normalize(a.Publisher ?? string.Empty))
            .Where(p => p.Length >= MinNameLength)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (string root in options.OrphanFolderRoots.Where(r => !string.IsNullOrWhiteSpace(r)))
        {
            foreach (FileSystemEntry child in fileSystem.EnumerateChildren(root).Where(e => e.IsDirectory))
            {
                string folderName = Path.GetFileName(child.FullPath.TrimEnd('\\', '/'));
                if (folderName.Length < MinNameLength || ProtectedFolderNames.Contains(folderName))
                {
                    continue;
                }

                string normalized = Normalize(folderName);
                // A folder counts as owned when it equals a publisher name or shares a boundary
                // prefix with an app name, e.g. folder "Foo 2" is owned by app "Foo".
                bool claimed = publishers.Contains(normalized) ||
                               appNames.Any(app => Related(app, normalized));
                if (claimed)
                {
                    continue; // an installed program plausibly owns this folder.
                }

                // Overlapping roots can list the same directory twice; only the first sighting
                // becomes an action.
                if (seen.Add(child.FullPath))
                {
                    // The size is recorded as 0 because this scan never measures folder contents.
                    yield return new FileRemoval(new FileSystemEntry(child.FullPath, true, 0L),
                        Confidence.Low, "No installed application matches this folder (heuristic).");
                }
            }
        }
    }

    /// <summary>
    /// .lnk files whose target is a local path that no longer exists.
    /// </summary>
    private IEnumerable<RemovalAction> BrokenShortcuts(HashSet<string> seen)
    {
        if (shortcuts is null || options.ShortcutRoots.IsDefaultOrEmpty)
        {
            yield break;
        }

        foreach (string root in options.ShortcutRoots.Where(r => !string.IsNullOrWhiteSpace(r)))
        {
            IReadOnlyList<FileSystemEntry> shortcutFiles = fileSystem.Enumerate(root)
                .Where(e => !e.IsDirectory && e.FullPath
                    .EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (FileSystemEntry shortcut in shortcutFiles)
            {
                // The path is marked seen before the target is resolved, so an unjudgeable
                // shortcut is not resolved again under another root.
                if (!seen.Add(shortcut.FullPath))
                {
                    continue; // already offered.
                }

                string? target = shortcuts.ResolveTarget(shortcut.FullPath)?.Trim();
                if (!IsJudgeableLocalTarget(target))
                {
                    continue; // network/shell/COM or environment-dependent target.
                }

                // The null-forgiving operator holds because IsJudgeableLocalTarget rejects null
                // and whitespace.
                if (!fileSystem.Exists(target!))
                {
                    yield return new FileRemoval(new FileSystemEntry(shortcut.FullPath, false, 0L),
                        Confidence.Low, "Broken shortcut — the program it points to no longer exists.");
                }
            }
        }
    }

    /// <summary>
    /// True only for a plain local drive path this scanner can fairly judge:
    /// rooted, drive-letter, no environment-variable dependence, not UNC, not a
    /// shell folder or a COM-hosted target.
    /// </summary>
    private static bool IsJudgeableLocalTarget(string? target) =>
        !string.IsNullOrWhiteSpace(target) &&
        !target.Contains('%') &&
        !target.StartsWith(@"\\", StringComparison.Ordinal) &&
        !target.StartsWith("shell:", StringComparison.OrdinalIgnoreCase) &&
        target.Length > 3 &&
        char.IsLetter(target[0]) && target[1] == ':' && (target[2] == '\\' || target[2] == '/');

    private static List<string> ReferencedDirectories(IReadOnlyList<RegistryEntry> values)
    {
        List<string> dirs = [];
        void Add(string? dir)
        {
            dir = dir?.Trim().TrimEnd('\\', '/');
            // Paths of three characters or fewer, such as "C:" or a bare drive root, are dropped
            // so a key is never judged by the existence of a whole drive.
            if (!string.IsNullOrEmpty(dir) && dir.Length > MinNameLength && !dir.Contains('%') &&
                !dirs.Contains(dir, StringComparer.OrdinalIgnoreCase))
            {
                dirs.Add(dir);
            }
        }

        Add(Field(values, "InstallLocation"));
        // DisplayIcon often carries an icon index, e.g. "C:\App\app.exe,0" becomes
        // "C:\App\app.exe" and then "C:\App".
        Add(DirectoryOfExecutable(StripIconIndex(Field(values, "DisplayIcon"))));
        Add(DirectoryOfExecutable(UninstallCommand.Parse(Field(values, "UninstallString"))?.Executable));
        return dirs;
    }

    private static string? StripIconIndex(string? displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon))
        {
            return null;
        }

        string value = displayIcon.Trim().Trim('"');
        int comma = value.LastIndexOf(',');
        // The comma must sit past index 1 and the suffix must parse as an integer, so a comma
        // inside a path is kept.
        if (comma > 1 && int.TryParse(value[(comma + 1)..].Trim(), out _))
        {
            value = value[..comma];
        }

        return value.Trim().Trim('"');
    }

    private static string? DirectoryOfExecutable(string? executable)
    {
        if (string.IsNullOrWhiteSpace(executable) || !HasDirectory(executable))
        {
            return null;
        }

        try
        {
            return Path.GetDirectoryName(executable);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static bool HasDirectory(string path) => path.Contains('\\') || path.Contains('/');

    /// <summary>
    /// Groups all values under <paramref name="root"/> by their first subkey, which
    /// is how Add/Remove Programs structures per-application keys. Values stored
    /// directly on the root itself are ignored.
    /// </summary>
    private IEnumerable<(string KeyName, IReadOnlyList<RegistryEntry> Values)> GroupByAppKey(RegistryHive hive, string root)
    {
        Dictionary<string, List<RegistryEntry>> groups = new(StringComparer.OrdinalIgnoreCase);
        string prefix = root + @"\";
        foreach (RegistryEntry entry in registry.Enumerate(hive, root))
        {
            if (!entry.KeyPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string relative = entry.KeyPath[prefix.Length..];
            // Values in deeper subkeys are skipped, so each group holds only the values stored
            // directly on one application key.
            string? app = relative.Contains('\\') ? null : relative;
            if (app is null)
            {
                continue;
            }

            if (!groups.TryGetValue(app, out List<RegistryEntry>? list))
            {
                groups[app] = list = [];
            }

            list.Add(entry);
        }

        foreach ((string keyName, List<RegistryEntry> values) in groups)
        {
            yield return (keyName, values);
        }
    }

    private static string? Field(IReadOnlyList<RegistryEntry> values, string name) =>
        values.FirstOrDefault(v => string.Equals(v.ValueName, name, StringComparison.OrdinalIgnoreCase))?.Data;

    /// <summary>
    /// True when one name could be a prefix of the other at a non-letter boundary,
    /// e.g. "enscapt" vs "enscapt-7.0" — i.e. the app plausibly owns the folder.
    /// </summary>
    private static bool Related(string a, string b) => StartsAtBoundary(a, b) || StartsAtBoundary(b, a);

    private static bool StartsAtBoundary(string name, string prefix) =>
        name.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
        (name.Length > prefix.Length &&
         name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
         !char.IsLetterOrDigit(name[prefix.Length]));

    private static string Normalize(string name) =>
        name.Trim().Replace("®", string.Empty, StringComparison.Ordinal)
            .Replace("™", string.Empty, StringComparison.Ordinal)
            .Replace("©", string.Empty, StringComparison.Ordinal)
            .Trim();
}
