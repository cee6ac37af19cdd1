/*
 * Walks the configured Chromium and Firefox roots and collects browsing-history artifacts with
 * their sizes. Scan visits the direct child directories of each root whose path is not blank. It
 * passes each profile folder to a per-browser method, which probes fixed relative paths through
 * AddFile and AddDir; these append an item only when the target is found. All filesystem access
 * goes through the injected reader, and the results come back as one flat list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.History;

/// <summary>A single browsing-history artifact that can be cleaned.</summary>
public sealed record HistoryItem(string Browser, string Profile, string Category, string Path, bool IsDirectory, long SizeBytes);

/// <summary>
/// Finds browsing-history artifacts in Chromium and Firefox profiles: visit history,
/// cookies, cache, code cache and GPU cache.
/// </summary>
public sealed class HistoryScanner
{
    private readonly IFileSystemReader _fileSystem;
    private readonly HistoryScanOptions _options;

    public HistoryScanner(IFileSystemReader fileSystem, HistoryScanOptions options)
    {
        _fileSystem = fileSystem;
        _options = options;
    }

    public IReadOnlyList<HistoryItem> Scan()
    {
        var items = new List<HistoryItem>();

        foreach (var root in _options.ChromiumRoots.Where(r => !string.IsNullOrWhiteSpace(r.UserDataPath)))
        {
            foreach (var entry in _fileSystem.EnumerateChildren(root.UserDataPath).Where(e => e.IsDirectory))
            {
                // Only a folder named "Default" or one starting with "Profile " (case-insensitive,
                // e.g. "profile 2") counts as a profile. Other folders under the user data path
                // are skipped.
                if (!IsChromiumProfile(Path.GetFileName(entry.FullPath))) continue;
                ScanChromiumProfile(root.Browser, entry.FullPath, items);
            }
        }

        foreach (var root in _options.FirefoxRoots.Where(r => !string.IsNullOrWhiteSpace(r.ProfilesPath)))
        {
            foreach (var entry in _fileSystem.EnumerateChildren(root.ProfilesPath).Where(e => e.IsDirectory))
            {
                // Unlike the Chromium loop, every subdirectory is scanned as a Firefox profile.
                // Folders without the expected files simply add nothing.
                ScanFirefoxProfile(root.Browser, entry.FullPath, items);
            }
        }

        return items;
    }

    private void ScanChromiumProfile(string browser, string profileDir, List<HistoryItem> items)
    {
        var profile = Path.GetFileName(profileDir);

        AddFile(items, browser, profile, "History", Path.Combine(profileDir, "History"));
        // The cookie file under Network is tried first, and the profile-root Cookies file is
        // probed only if that one is missing. A profile therefore yields at most one Cookies item.
        if (!AddFile(items, browser, profile, "Cookies", Path.Combine(profileDir, "Network", "Cookies")))
            AddFile(items, browser, profile, "Cookies", Path.Combine(profileDir, "Cookies"));
        AddDir(items, browser, profile, "Cache", Path.Combine(profileDir, "Cache"));
        AddDir(items, browser, profile, "Code cache", Path.Combine(profileDir, "Code Cache"));
        AddDir(items, browser, profile, "GPU cache", Path.Combine(profileDir, "GPUCache"));
    }

    private void ScanFirefoxProfile(string browser, string profileDir, List<HistoryItem> items)
    {
        var profile = Path.GetFileName(profileDir);

        AddFile(items, browser, profile, "Cookies", Path.Combine(profileDir, "cookies.sqlite"));
        AddDir(items, browser, profile, "Cache", Path.Combine(profileDir, "cache2"));
    }

    private static bool IsChromiumProfile(string name)
        => string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase)
           || name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase);

    private bool AddFile(List<HistoryItem> items, string browser, string profile, string category, string fullPath)
    {
        var size = FileSize(fullPath);
        // A size of -1 means the file was not found. A zero-byte file returns 0 and is still
        // added.
        if (size < 0) return false;

        items.Add(new HistoryItem(browser, profile, category, fullPath, IsDirectory: false, size));
        return true;
    }

    private bool AddDir(List<HistoryItem> items, string browser, string profile, string category, string fullPath)
    {
        if (!_fileSystem.Exists(fullPath)) return false;

        // The size is the sum of SizeBytes over the non-directory entries that Enumerate yields.
        // Directory entries themselves add nothing.
        var size = _fileSystem.Enumerate(fullPath).Where(e => !e.IsDirectory).Sum(e => e.SizeBytes);
        items.Add(new HistoryItem(browser, profile, category, fullPath, IsDirectory: true, size));
        return true;
    }

    /// <summary>
    /// Looks a file up by listing its parent and matching the name case-insensitively, so a
    /// directory with that name does not match. A path with no parent, or no matching file, gives
    /// -1.
    /// </summary>
    private long FileSize(string fullPath)
    {
        var dir = Path.GetDirectoryName(fullPath);
        if (dir is null) return -1;

        var name = Path.GetFileName(fullPath);
        var entry = _fileSystem.EnumerateChildren(dir)
            .FirstOrDefault(e => !e.IsDirectory && string.Equals(Path.GetFileName(e.FullPath), name, StringComparison.OrdinalIgnoreCase));

        return entry?.SizeBytes ?? -1;
    }
}
