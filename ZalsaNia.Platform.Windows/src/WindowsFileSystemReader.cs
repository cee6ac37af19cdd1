/*
 * Answers file-system queries: a full recursive listing under a root, a one-level listing of
 * children, an existence check and a text read. A missing path gives an empty result or null
 * rather than an exception. Directories that cannot be listed are skipped, unreadable file lengths
 * count as 0, and every directory entry carries size 0. Enumerate delegates the walk to Collect,
 * which fills a shared list from an explicit stack, and both listings use SafeLength for file
 * sizes.
 */
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Platform.Windows;

public sealed class WindowsFileSystemReader : IFileSystemReader
{
    public IEnumerable<FileSystemEntry> Enumerate(string rootPath)
    {
        // Null or empty throws ArgumentException; a whitespace-only path gets past this check.
        ArgumentException.ThrowIfNullOrEmpty(rootPath);

        var root = new DirectoryInfo(rootPath);
        // A missing root gives an empty sequence, not an exception.
        if (!root.Exists)
        {
            return Array.Empty<FileSystemEntry>();
        }

        var entries = new List<FileSystemEntry>();
        // The walk runs eagerly, so the returned list is complete before the caller sees it.
        Collect(root, entries);
        return entries;
    }

    public bool Exists(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        return Directory.Exists(path) || File.Exists(path);
    }

    public IEnumerable<FileSystemEntry> EnumerateChildren(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        var directory = new DirectoryInfo(path);
        if (!directory.Exists)
        {
            return Array.Empty<FileSystemEntry>();
        }

        IEnumerable<FileSystemInfo> children;
        try
        {
            children = directory.EnumerateFileSystemInfos();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // A directory that denies access or fails with an I/O error is treated like an empty
            // one.
            return Array.Empty<FileSystemEntry>();
        }

        // Lists immediate children only; child directories are reported with size 0 but are not
        // descended into.
        return [.. children.Select(child =>
        {
            if (child is DirectoryInfo childDirectory)
            {
                return new FileSystemEntry(childDirectory.FullName, true, 0);
            }
            else
            {
                return new FileSystemEntry(child.FullName, false, SafeLength((FileInfo)child));
            }
        })];
    }

    public string? TryReadText(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        try
        {
            // Only I/O, access and security errors become null; other exception types propagate to
            // the caller.
            return File.ReadAllText(path);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    private static void Collect(DirectoryInfo root, List<FileSystemEntry> sink)
    {
        // An explicit stack keeps deep trees off the call stack. Because it pops last-in first,
        // the walk is depth-first, and each directory's entry is recorded before its contents.
        var pending = new Stack<DirectoryInfo>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            var directory = pending.Pop();

            IEnumerable<FileSystemInfo> children;
            try
            {
                children = directory.EnumerateFileSystemInfos();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // Skips just this directory; entries already collected and the remaining stack are
                // kept.
                continue;
            }

            foreach (var child in children)
            {
                if (child is DirectoryInfo childDirectory)
                {
                    sink.Add(new FileSystemEntry(childDirectory.FullName, true, 0));

                    // Traverse real directories only — a reparse point (junction/symlink) is recorded
                    // above but never descended into, so the walk cannot loop on a cyclic link.
                    if ((child.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        pending.Push(childDirectory);
                    }
                }
                else if (child is FileInfo file)
                {
                    sink.Add(new FileSystemEntry(file.FullName, false, SafeLength(file)));
                }
            }
        }
    }

    private static long SafeLength(FileInfo file)
    {
        try
        {
            // Reading Length can throw, for example FileNotFoundException when the file is deleted
            // between listing and this read; such a file is reported with size 0.
            return file.Length;
        }
        catch (Exception ex) when (ex is FileNotFoundException or IOException)
        {
            return 0;
        }
    }
}
