using System.Collections.Immutable;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Applications;

/// <summary>
/// Computes the real on-disk footprint of an application's install directory. Windows does not
/// populate <c>EstimatedSize</c> for most installers, so we size the resolved directory by summing
/// its files — the same measure the system uses, minus NTFS cluster rounding.
/// </summary>
/// <remarks>
/// Self-service deliberately stops at roots too generic to measure safely: a <c>Program
/// Files\Microsoft</c> fallback would otherwise enumerate gigabytes of unrelated suite siblings and
/// risks walking back out to the drive root. Those ids are reported as "unknown" instead.
/// </remarks>
public sealed class InstallSizeCalculator
{
    // C:\, C:\Program Files and C:\Program Files (x86) are too shallow; a directory needs at least three segments.
    // Anything shallower — and anything under the excluded roots — is treated as un-measurable.
    private const int MinInstallLocationSegments = 3;

    private readonly IFileSystemReader _fileSystem;
    private readonly string[] _excludedRoots;

    public InstallSizeCalculator(IFileSystemReader fileSystem, IEnumerable<string>? excludedRoots = null)
    {
        _fileSystem = fileSystem;
        // Excluded roots get the same normalization as candidate paths, and blank entries are
        // dropped. The trailing backslash is trimmed so the separator-bounded prefix test in
        // IsExcluded matches.
        _excludedRoots = (excludedRoots ?? [])
            .Select(Normalize)
            .Where(r => r is not null)
            .Select(r => r!.TrimEnd('\\'))
            .ToArray();
    }

    /// <summary>
    /// Sums the byte size of every file beneath the app's install directory. Returns <c>null</c>
    /// when the directory cannot be resolved or measured — callers must treat that as "unknown",
    /// never as zero.
    /// </summary>
    public long? TryComputeSize(InstalledApplication app)
    {
        // A null app is a caller error, which is different from an unmeasurable one, so it throws
        // instead of returning null.
        ArgumentNullException.ThrowIfNull(app);

        // Null here means no candidate directory was deep enough and outside every excluded root,
        // so nothing is enumerated.
        var directory = ResolveInstallDirectory(app);
        if (directory is null)
        {
            return null;
        }

        var total = 0L;
        // This enumerates the whole subtree, so an over-broad directory costs time in proportion
        // to everything beneath it.
        foreach (var entry in _fileSystem.Enumerate(directory))
        {
            // Only file sizes are summed, since directory entries carry no content of their own.
            if (!entry.IsDirectory)
            {
                total += entry.SizeBytes;
            }
        }

        // A total of zero, from an empty folder or zero-byte files, is reported as unknown rather
        // than zero.
        return total > 0 ? total : null;
    }

    /// <summary>
    /// Resolves the directory to measure, in order of trustworthiness:
    /// 1. the recorded <c>InstallLocation</c> (often missing);
    /// 2. the directory of the <c>DisplayIcon</c> executable — in practice the most dependable
    ///    pointer to an install root, since most uninstaller entries carry no install path;
    /// 3. the directory of the uninstaller executable as a last resort.
    /// </summary>
    private string? ResolveInstallDirectory(InstalledApplication app)
    {
        // Fallbacks are evaluated lazily and in order. A later source is consulted only when every
        // earlier one fails Usable.
        return Usable(Normalize(app.InstallLocation))
            ?? Usable(DirectoryOf(IconExecutable(app.DisplayIcon)))
            ?? Usable(DirectoryOf(Normalize(UninstallCommand.Parse(app.UninstallString)?.Executable)));
    }

    /// <summary>Usable only when it is specific enough and does not sit inside an excluded shared root.</summary>
    private string? Usable(string? directory)
    {
        // An empty or null candidate falls through to the next source instead of matching
        // anything.
        return directory is { Length: > 0 } d && IsSpecificEnough(d) && !IsExcluded(d) ? d : null;
    }

    /// <summary>
    /// Pulls the executable path out of a <c>DisplayIcon</c> value, which can carry a trailing
    /// icon index such as <c>C:\App\app.exe,0</c>.
    /// </summary>
    private static string? IconExecutable(string? displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon))
        {
            return null;
        }

        var value = displayIcon.Trim();
        // The last comma is used so that commas inside the path itself stay intact.
        var comma = value.LastIndexOf(',');
        // The suffix is stripped only when it parses as an integer. For example,
        // "C:\App\app.exe,0" becomes "C:\App\app.exe", but "C:\A,B\app.exe" is kept whole.
        if (comma > 0 && int.TryParse(value.AsSpan(comma + 1), out _))
        {
            value = value[..comma];
        }

        return Normalize(value);
    }

    private static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // This strips surrounding quotes and whitespace in either order and unifies separators, so
        // "C:/App/x.exe" compares as "C:\App\x.exe".
        var normalized = path.Trim().Trim('"').Trim().Replace('/', '\\');
        // A value made only of quotes normalizes to empty and is treated as absent.
        return normalized.Length == 0 ? null : normalized;
    }

    private static string? DirectoryOf(string? filePath)
    {
        if (filePath is null)
        {
            return null;
        }

        var trimmed = filePath.TrimEnd('\\');
        var slash = trimmed.LastIndexOf('\\');
        // Trailing separators are ignored when finding the parent. For example, "C:\App\app.exe"
        // gives "C:\App". A separator at index 0 yields null.
        return slash > 0 ? filePath[..slash] : null;
    }

    private static bool IsSpecificEnough(string path)
    {
        var segments = path.TrimEnd('\\')
            .Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Empty segments are discarded first. "C:\Program Files\App" has 3 segments and passes,
        // while "C:\Program Files" has 2 and is rejected.
        return segments.Length >= MinInstallLocationSegments;
    }

    private bool IsExcluded(string directory)
    {
        var dir = directory.TrimEnd('\\');
        // The match is case-insensitive and bounded by a separator, so root "C:\Foo" excludes
        // "C:\Foo\Bar" but not "C:\Foobar".
        return _excludedRoots.Any(root =>
            dir.Equals(root, StringComparison.OrdinalIgnoreCase) ||
            dir.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase));
    }
}
