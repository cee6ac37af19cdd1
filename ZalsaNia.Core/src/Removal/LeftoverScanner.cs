using System.Collections.Immutable;
using System.Text.RegularExpressions;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Removal;

/// <summary>
/// Finds the <b>leftovers</b> an application typically leaves behind after its own installer has done
/// what it is willing to do: its install location, directories named after it under the configured data
/// roots (directly or under a publisher directory), registry keys under <c>HKCU\SOFTWARE</c>,
/// <c>HKLM\SOFTWARE</c> and the WOW6432Node mirror that carry its name, shortcuts in the configured
/// shortcut roots that point into the install or share its name, and orphaned shell/usage cache entries
/// that still reference files of an install that no longer exists.
/// </summary>
/// <remarks>
/// This is a READ-ONLY enumeration step: it only ever calls the read-only abstraction methods.
///
/// <para><b>Matching is deliberately conservative.</b> The install location itself and a shortcut whose
/// resolved target lies inside it are High confidence. Every finding that can only be matched by name
/// (a same-named directory or registry key, a shortcut whose name resembles the application, a cache
/// entry referencing a deleted file) is a <b>heuristic, Low-confidence</b> candidate.</para>
///
/// <para>Directory enumeration is bounded: only the entries directly inside a data root (and directly
/// inside <c>&lt;dataRoot&gt;\&lt;Publisher&gt;</c>) are listed via
/// <see cref="IFileSystemReader.EnumerateChildren"/> — never a recursive walk over a data root.</para>
/// </remarks>
public sealed partial class LeftoverScanner
{
    /// <summary>Minimum length for a candidate name or name+publisher prefix, to avoid over-broad matches.</summary>
    private const int MinNameLength = 3;

    /// <summary>
    /// Minimum number of path segments (volume root = 1) an application's own registered install location
    /// must have before it is trusted and acted on — a floor against malformed registry data claiming to
    /// install into a generic root.
    /// </summary>
    private const int MinInstallLocationSegments = 3;

    /// <summary>
    /// Compared case-insensitively against the last word of a normalized display name.
    /// </summary>
    private static readonly HashSet<string> EditionSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "pro", "professional", "premium", "plus", "free", "lite", "home",
        "enterprise", "ultimate", "standard", "basic", "deluxe", "edition", "x64", "x86",
        "64-bit", "32-bit",
    };

    /// <summary>
    /// Registry bases under which keys named after the application are looked up.
    /// </summary>
    private static readonly (RegistryHive Hive, string KeyPath)[] RegistryBases =
    {
        (RegistryHive.CurrentUser, "SOFTWARE"),
        (RegistryHive.LocalMachine, "SOFTWARE"),
        (RegistryHive.LocalMachine, "SOFTWARE\\WOW6432Node"),
    };

    /// <summary>
    /// Registry key subpaths under each <see cref="RegistryBases"/> entry, with <c>{0}</c> standing for
    /// one of the application's candidate names (as written and with spaces removed).
    /// </summary>
    private static readonly string[] NamedKeySubpaths =
    {
        "Classes\\{0}",
        "Microsoft\\Tracing\\{0}_RASAPI32",
        "Microsoft\\Tracing\\{0}_RASMANCS",
        "Microsoft\\Windows\\CurrentVersion\\Uninstall\\{0}",
        // Inno Setup's own uninstaller key has a fixed "_is1" suffix on its conventional name form.
        "Microsoft\\Windows\\CurrentVersion\\Uninstall\\{0}_is1",
    };

    private readonly IFileSystemReader fileSystem;
    private readonly IRegistryReader registry;
    private readonly LeftoverScanOptions options;
    private readonly IShortcutResolver? shortcuts;

    /// <param name="fileSystem">Directory enumeration (read-only).</param>
    /// <param name="registry">Registry enumeration (read-only).</param>
    /// <param name="options">Configurable roots/keys/paths.</param>
    /// <param name="shortcuts">
    /// Resolves a <c>.lnk</c> shortcut's target — OPTIONAL. Without it no shortcut findings are made;
    /// with it a shortcut whose TARGET lies under this application's own install location is High
    /// confidence, and one that merely shares the application's name is Low confidence.
    /// </param>
    public LeftoverScanner(IFileSystemReader fileSystem, IRegistryReader registry, LeftoverScanOptions options, IShortcutResolver? shortcuts = null)
    {
        this.fileSystem = fileSystem;
        this.registry = registry;
        this.options = options;
        this.shortcuts = shortcuts;
    }

    /// <summary>
    /// Scan for leftovers of <paramref name="application"/>. Read-only — safe to call repeatedly.
    /// Non-existent / inaccessible roots and keys simply contribute no findings.
    /// </summary>
    public RemovalPlan Scan(InstalledApplication application)
    {
        ArgumentNullException.ThrowIfNull(application);

        var actions = ImmutableArray.CreateBuilder<RemovalAction>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenRegKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. The application's own install location — the single most trustworthy finding, so it leads
        //    the plan.
        var installDir = application.InstallLocation?.Trim();
        // A folder that is missing or too shallow, such as "C:\Program Files", is not reported.
        if (!string.IsNullOrEmpty(installDir) && IsSpecificEnough(installDir) && fileSystem.Exists(installDir))
        {
            // Recording the install folder first keeps later name-based passes from adding it
            // again at Low confidence; they spell it without the trailing separator that some
            // installers write.
            seenPaths.Add(installDir.TrimEnd('\\', '/'));
            actions.Add(new FileRemoval(new FileSystemEntry(installDir, IsDirectory: true, SizeBytes: 0), Confidence.High,
                "Located under the application's own install location."));
        }

        var candidates = CandidateNames(application.DisplayName);
        // A display name shorter than MinNameLength after normalizing yields no candidates, which
        // skips all name-based passes.
        if (candidates.Count > 0)
        {
            var publisher = application.Publisher?.Trim();

            // 2. Directories under each data root: the explicit <root>\<name> and
            //    <root>\<publisher>\<name> paths, plus any directory directly inside the root (or the
            //    publisher directory) whose own name starts with a candidate as a whole word.
            foreach (var dataRoot in options.DataRoots.Where(r => !string.IsNullOrWhiteSpace(r)))
            {
                foreach (var name in candidates)
                {
                    AddIfDirectoryExists(Path.Combine(dataRoot, name));
                    if (!string.IsNullOrEmpty(publisher))
                    {
                        AddIfDirectoryExists(Path.Combine(dataRoot, publisher, name));
                    }
                }

                AddNamedDirectoriesMatching(dataRoot);
                if (!string.IsNullOrEmpty(publisher))
                {
                    AddNamedDirectoriesMatching(Path.Combine(dataRoot, publisher));
                }
            }

            // 3. Registry keys under each base named after the application, directly or under its
            //    publisher's key.
            foreach (var (hive, basePath) in RegistryBases)
            {
                foreach (var name in candidates)
                {
                    AddNamedRegistryKeyIfExists(hive, basePath + "\\" + name, "Registry key name matches the application (heuristic).");
                    if (!string.IsNullOrEmpty(publisher))
                    {
                        AddNamedRegistryKeyIfExists(hive, $"{basePath}\\{publisher}\\{name}", "Registry key name matches the application (heuristic).");
                    }
                }
            }

            // 4. Application registrations left behind under the documented subkey patterns, for each
            //    candidate name as written and with its spaces removed, plus the per-executable
            //    Classes\Applications handler registration.
            var registrationNames = candidates
                .SelectMany(c => new[] { c, c.Replace(" ", string.Empty) })
                .Where(c => c.Length >= MinNameLength)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The executable name comes from DisplayIcon, falling back to UninstallString; an
            // empty result skips the handler key.
            var exeName = Path.GetFileName(ExtractExePath(application.DisplayIcon) ?? ExtractExePath(application.UninstallString) ?? string.Empty);
            foreach (var (hive, basePath) in RegistryBases)
            {
                foreach (var name in registrationNames)
                {
                    foreach (var subpath in NamedKeySubpaths)
                    {
                        AddNamedRegistryKeyIfExists(hive, basePath + "\\" + string.Format(subpath, name), "Application registration left behind in the registry (heuristic).");
                    }
                }

                if (exeName.Length >= MinNameLength)
                {
                    AddNamedRegistryKeyIfExists(hive, basePath + "\\Classes\\Applications\\" + exeName, "Per-application file-handler registration left behind (heuristic).");
                }
            }
        }

        // 5. Shortcuts in the shortcut roots that point into the install (High), or that merely
        //    resemble the application by display name (Low).
        if (shortcuts is not null && !options.ShortcutRoots.IsDefaultOrEmpty)
        {
            // Trailing separators are trimmed so that IsUnderRoot can append its own separator.
            var normalizedInstallDir = !string.IsNullOrEmpty(installDir) && IsSpecificEnough(installDir)
                ? installDir.TrimEnd('\\', '/')
                : null;
            foreach (var shortcutRoot in options.ShortcutRoots.Where(r => !string.IsNullOrWhiteSpace(r)))
            {
                foreach (var entry in fileSystem.Enumerate(shortcutRoot).Where(e => !e.IsDirectory && IsShortcut(e.FullPath)))
                {
                    // Also skips shortcut paths already recorded elsewhere, so no file is reported
                    // twice.
                    if (!seenPaths.Add(entry.FullPath))
                    {
                        continue;
                    }

                    var target = shortcuts.ResolveTarget(entry.FullPath)?.Trim();

                    // A target under the install outranks a name match; a shortcut matching
                    // neither adds nothing.
                    if (normalizedInstallDir is not null && !string.IsNullOrEmpty(target) && IsUnderRoot(target, normalizedInstallDir))
                    {
                        actions.Add(new FileRemoval(new FileSystemEntry(entry.FullPath, IsDirectory: false, SizeBytes: 0), Confidence.High,
                            "Shortcut to the application's own program file."));
                    }
                    else if (candidates.Count > 0 && candidates.Any(c =>
                        IsWordPrefix(Normalize(Path.GetFileNameWithoutExtension(entry.FullPath)), c)))
                    {
                        actions.Add(new FileRemoval(new FileSystemEntry(entry.FullPath, IsDirectory: false, SizeBytes: 0), Confidence.Low,
                            "Shortcut name matches the application (heuristic)."));
                    }
                }
            }
        }

        // 6. Orphaned references — cache entries that still name files of an install that is gone.
        AddOrphanedReferences(application, actions, seenPaths);

        return new RemovalPlan(application.Id, actions.ToImmutable());

        void AddIfDirectoryExists(string path)
        {
            // The path is marked seen before the existence check, so a missing path is also not
            // probed again.
            if (seenPaths.Add(path) && fileSystem.Exists(path))
            {
                actions.Add(new FileRemoval(new FileSystemEntry(path, IsDirectory: true, SizeBytes: 0), Confidence.Low,
                    "Folder name matches the application (heuristic)."));
            }
        }

        void AddNamedDirectoriesMatching(string parent)
        {
            // Only direct children are listed; a child is added through AddIfDirectoryExists so
            // duplicates of the explicit paths are dropped.
            foreach (var child in fileSystem.EnumerateChildren(parent).Where(e => e.IsDirectory))
            {
                var childName = Normalize(Path.GetFileName(child.FullPath.TrimEnd('\\', '/')));
                if (candidates.Any(c => IsWordPrefix(childName, c)))
                {
                    AddIfDirectoryExists(child.FullPath);
                }
            }
        }

        void AddNamedRegistryKeyIfExists(RegistryHive hive, string keyPath, string reason = "Registry key name matches the application (heuristic).")
        {
            // The hive is part of the key so identical paths in different hives stay distinct;
            // repeats from the name and registration passes are enumerated only once.
            if (!seenRegKeys.Add($"{hive}|{keyPath}"))
            {
                return;
            }

            foreach (var entry in registry.Enumerate(hive, keyPath))
            {
                actions.Add(new RegistryRemoval(entry, Confidence.Low, reason));
            }
        }
    }

    private void AddOrphanedReferences(InstalledApplication application, ImmutableArray<RemovalAction>.Builder actions, HashSet<string> seenPaths)
    {
        var installDir = !string.IsNullOrWhiteSpace(application.InstallLocation) && IsSpecificEnough(application.InstallLocation)
            ? application.InstallLocation.TrimEnd('\\', '/')
            : null;
        // Orphan paths based on the install folder run only when a specific enough install
        // location was registered and it no longer exists; name-only usage-cache matching still
        // runs without it.
        var installGone = installDir is not null && !fileSystem.Exists(installDir);

        // MuiCache value names are file paths; those under the deleted install are orphaned.
        if (installGone)
        {
            foreach (var (hive, keyPath) in options.MuiCacheKeys)
            {
                foreach (var value in registry.Enumerate(hive, keyPath))
                {
                    var valueName = value.ValueName;
                    if (!string.IsNullOrEmpty(valueName) && IsUnderRoot(valueName, installDir!))
                    {
                        actions.Add(new RegistryRemoval(value, Confidence.Low,
                            "Orphaned shell cache (MuiCache) entry for the removed application's deleted file."));
                    }
                }
            }
        }

        // App Paths entries pointing at an executable under the install location that no longer exists.
        if (installDir is not null)
        {
            foreach (var (hive, keyPath) in options.AppPathsKeys)
            {
                foreach (var value in registry.Enumerate(hive, keyPath))
                {
                    var exePath = ExtractExePath(value.Data);
                    if (exePath is not null && IsUnderRoot(exePath, installDir) && !fileSystem.Exists(exePath))
                    {
                        actions.Add(new RegistryRemoval(value, Confidence.Low,
                            "Orphaned App Paths entry pointing at the removed application's deleted executable."));
                    }
                }
            }
        }

        // Prefetch files are named "<EXE NAME>-<HASH>.pf".
        var exeName = Path.GetFileName(ExtractExePath(application.DisplayIcon) ?? string.Empty);
        if (installGone && !string.IsNullOrWhiteSpace(options.PrefetchDirectory) && exeName.Length >= MinNameLength)
        {
            foreach (var entry in fileSystem.EnumerateChildren(options.PrefetchDirectory)
                .Where(e => !e.IsDirectory && e.FullPath.EndsWith(".pf", StringComparison.OrdinalIgnoreCase)))
            {
                var fileName = Path.GetFileName(entry.FullPath);
                // The last dash splits name from hash, so an executable whose own name contains
                // dashes still compares whole.
                var dash = fileName.LastIndexOf('-');
                // seenPaths.Add comes last so a file is only marked as seen when it actually
                // matches.
                if (dash > 0 && string.Equals(fileName.Substring(0, dash), exeName, StringComparison.OrdinalIgnoreCase) && seenPaths.Add(entry.FullPath))
                {
                    actions.Add(new FileRemoval(new FileSystemEntry(entry.FullPath, IsDirectory: false, SizeBytes: entry.SizeBytes), Confidence.Low,
                        "Orphaned Prefetch launch cache for the removed application's executable."));
                }
            }
        }

        // Windows usage-history caches whose entries reference a deleted file of this application.
        if (!options.UsageCaches.IsDefaultOrEmpty)
        {
            // Usage caches are matched by install location or by name, so they are checked even
            // when no install location is known.
            var candidates = CandidateNames(application.DisplayName);
            foreach (var cache in options.UsageCaches)
            {
                foreach (var value in registry.Enumerate(cache.Hive, cache.KeyPath))
                {
                    // Shortcut-cache values hold lists of paths and are reported at most once each
                    // by AddShortcutCacheValue.
                    if (cache.Match == UsageCacheMatch.ShortcutCache)
                    {
                        AddShortcutCacheValue(value, installDir, candidates, actions);
                        continue;
                    }

                    string? pathSpec;
                    var marker = cache.AppPathMarker;
                    if (marker is null)
                    {
                        var valueName = value.ValueName;
                        pathSpec = !string.IsNullOrEmpty(valueName)
                            ? (cache.Rot13Encoded ? Rot13(valueName) : valueName)
                            : null;
                    }
                    else
                    {
                        pathSpec = ExtractMarkedPath(value.Data, marker);
                    }

                    if (pathSpec is null)
                    {
                        continue;
                    }

                    var path = ResolveKnownFolder(pathSpec);
                    if (path is not null && ReferencesApp(path, installDir, candidates) && !fileSystem.Exists(path))
                    {
                        actions.Add(new RegistryRemoval(value, Confidence.Low,
                            "Orphaned Windows usage-history entry referencing the removed application's deleted file."));
                    }
                }
            }
        }
    }

    private void AddShortcutCacheValue(RegistryEntry value, string? installDir, IReadOnlyList<string> candidates, ImmutableArray<RemovalAction>.Builder actions)
    {
        var data = value.Data;
        if (string.IsNullOrEmpty(data))
        {
            return;
        }

        // The data is a ", "-separated list; only .lnk and .exe parts are considered, and the
        // first missing one that references the application reports the value once.
        foreach (var part in data.Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if ((part.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || part.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                && ReferencesApp(part, installDir, candidates) && !fileSystem.Exists(part))
            {
                actions.Add(new RegistryRemoval(value, Confidence.Low,
                    "Orphaned Start-menu shortcut-cache (UFH\\SHC) entry for the removed application's deleted shortcut."));
                return;
            }
        }
    }

    private static string Rot13(string value)
    {
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            if (c >= 'A' && c <= 'Z')
            {
                chars[i] = (char)('A' + (c - 'A' + 13) % 26);
            }
            else if (c >= 'a' && c <= 'z')
            {
                chars[i] = (char)('a' + (c - 'a' + 13) % 26);
            }
        }

        return new string(chars);
    }

    /// <summary>
    /// Returns the text after the first occurrence of the marker up to the next '|' or the end,
    /// trimmed; null when data is empty, the marker is absent or nothing follows it.
    /// </summary>
    private static string? ExtractMarkedPath(string? data, string marker)
    {
        if (string.IsNullOrEmpty(data))
        {
            return null;
        }

        var start = data.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }

        start += marker.Length;
        var end = data.IndexOf('|', start);
        var path = (end >= 0 ? data.Substring(start, end - start) : data.Substring(start)).Trim();
        return path.Length != 0 ? path : null;
    }

    private string? ResolveKnownFolder(string pathSpec)
    {
        if (pathSpec.Length == 0)
        {
            return null;
        }

        if (pathSpec[0] != '{' && !pathSpec.StartsWith("\\Device\\", StringComparison.OrdinalIgnoreCase))
        {
            return pathSpec;
        }

        foreach (var (guid, folder) in options.KnownFolders)
        {
            if (!string.IsNullOrEmpty(folder)
                && pathSpec.StartsWith(guid, StringComparison.OrdinalIgnoreCase)
                && (pathSpec.Length == guid.Length || pathSpec[guid.Length] is '/' or '\\'))
            {
                return Path.Combine(folder, pathSpec.Substring(guid.Length).TrimStart('\\', '/'));
            }
        }

        return null;
    }

    private static bool ReferencesApp(string path, string? installDir, IReadOnlyList<string> candidates)
    {
        if (installDir is not null && IsUnderRoot(path, installDir))
        {
            return true;
        }

        if (candidates.Count == 0)
        {
            return false;
        }

        // Any path segment whose name, without extension and normalized, starts with a candidate
        // as a whole word counts as a reference.
        foreach (var segment in path.Split('\\', '/'))
        {
            var name = Normalize(Path.GetFileNameWithoutExtension(segment));
            if (name.Length > 0 && candidates.Any(c => IsWordPrefix(name, c)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Takes the text up to and including the first ".exe", after unwrapping a leading quoted part,
    /// so icon indexes and arguments are dropped: "\"C:\A\b.exe\",0" gives "C:\A\b.exe". A bare
    /// file name with no separator yields null.
    /// </summary>
    private static string? ExtractExePath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var text = raw.Trim();
        if (text.StartsWith('"'))
        {
            // A closing quote at index 1 means an empty quoted part, so the whole text is used
            // with its quotes trimmed instead.
            var closingQuote = text.IndexOf('"', 1);
            text = closingQuote > 1 ? text.Substring(1, closingQuote - 1) : text.Trim('"');
        }

        var exeIndex = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIndex < 0)
        {
            return null;
        }

        var exePath = text.Substring(0, exeIndex + 4);
        if (!exePath.Contains('\\') && !exePath.Contains('/'))
        {
            return null;
        }

        return exePath;
    }

    /// <summary>
    /// Counts non-empty segments after trimming trailing separators, so "C:\" is 1, "C:\Program
    /// Files" is 2 and "C:\Program Files\Acme" is 3, the first that passes.
    /// </summary>
    private static bool IsSpecificEnough(string path) =>
        path.TrimEnd('\\', '/').Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Length >= MinInstallLocationSegments;

    private static bool IsShortcut(string path) =>
        path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appending a separator to the root keeps "C:\Apps\Foo" from matching "C:\Apps\FooBar". The
    /// root must already have trailing separators trimmed or no path can match it.
    /// </summary>
    private static bool IsUnderRoot(string path, string root)
    {
        var trimmed = path.TrimEnd('\\', '/');
        return trimmed.Equals(root, StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whole-word prefix: "Foo" matches "Foo" and "Foo Tools" or "Foo-2", but not "Foobar", because
    /// the character after the prefix must not be a letter or digit.
    /// </summary>
    private static bool IsWordPrefix(string name, string candidate) =>
        name.Equals(candidate, StringComparison.OrdinalIgnoreCase)
        || (name.Length > candidate.Length
            && name.StartsWith(candidate, StringComparison.OrdinalIgnoreCase)
            && !char.IsLetterOrDigit(name[candidate.Length]));

    private static IReadOnlyList<string> CandidateNames(string displayName)
    {
        var names = new List<string>();
        var normalized = Normalize(displayName);
        Add(normalized);

        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Strips edition words from the end one at a time, adding each shorter form, but always
        // keeps at least one word. Example: "Acme Editor Pro x64" yields "Acme Editor Pro x64",
        // "Acme Editor Pro", "Acme Editor".
        while (words.Count > 1 && EditionSuffixes.Contains(words[words.Count - 1]))
        {
            words.RemoveAt(words.Count - 1);
            Add(string.Join(' ', words));
        }

        return names;

        void Add(string s)
        {
            s = s.Trim();
            // Names shorter than MinNameLength or equal ignoring case to one already held are
            // dropped.
            if (s.Length >= MinNameLength && !names.Contains(s, StringComparer.OrdinalIgnoreCase))
            {
                names.Add(s);
            }
        }
    }

    /// <summary>
    /// Drops trademark signs, then one trailing parenthetical, then one trailing version. Example:
    /// "Acme® Editor 2.1 (x64)" becomes "Acme Editor" because the parenthetical goes first and
    /// exposes the version.
    /// </summary>
    private static string Normalize(string displayName)
    {
        var name = displayName.Trim().Replace("®", string.Empty).Replace("™", string.Empty).Replace("©", string.Empty);
        name = TrailingParenthetical().Replace(name, string.Empty);
        name = TrailingVersion().Replace(name, string.Empty);
        return name.Trim();
    }

    [GeneratedRegex("\\s*\\([^)]*\\)\\s*$")]
    private static partial Regex TrailingParenthetical();

    [GeneratedRegex("\\s+v?\\d+(\\.\\d+)*\\s*$")]
    private static partial Regex TrailingVersion();
}
