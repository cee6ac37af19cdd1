using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Workspaces;

/// <summary>
/// Finds the artifact folders (node_modules, bin, obj and the like) under every recorded project root.
/// Stateless: each <c>Scan</c> re-reads the filesystem.
/// </summary>
public sealed class WorkspaceArtifactScanner
{
    private readonly IFileSystemReader _fileSystem;
    private readonly IProjectRootSource _roots;
    private readonly WorkspaceScanOptions _options;

    public WorkspaceArtifactScanner(
        IFileSystemReader fileSystem,
        IProjectRootSource roots,
        WorkspaceScanOptions options)
    {
        _fileSystem = fileSystem;
        _roots = roots;
        _options = options;
    }

    /// <summary>
    /// Every artifact folder under the existing roots, sized by the files inside it. A folder that several
    /// roots hold (a listed project inside a default project folder) is found once, under the first root.
    /// </summary>
    public IReadOnlyList<ProjectArtifact> Scan()
    {
        var names = new HashSet<string>(_options.ArtifactNames, StringComparer.OrdinalIgnoreCase);
        var artifacts = new List<ProjectArtifact>();
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string root in _roots.DiscoverRoots().Where(r => !string.IsNullOrWhiteSpace(r)))
        {
            if (!_fileSystem.Exists(root))
                continue;

            // One walk of the root, which never follows links out of it. An artifact folder inside
            // another one (node_modules in node_modules) counts as part of the outer one.
            var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (FileSystemEntry entry in _fileSystem.Enumerate(root))
            {
                string? artifact = OutermostArtifact(root, entry.FullPath, names);
                if (artifact is null)
                    continue;
                if (entry.IsDirectory && artifact.Length == entry.FullPath.Length)
                    sizes.TryAdd(artifact, 0);
                else if (!entry.IsDirectory && artifact.Length < entry.FullPath.Length)
                    sizes[artifact] = sizes.GetValueOrDefault(artifact) + entry.SizeBytes;
            }

            artifacts.AddRange(sizes.Where(a => found.Add(a.Key))
                .Select(a => new ProjectArtifact(root, Path.GetFileName(a.Key), a.Key, a.Value)));
        }

        return artifacts;
    }

    // The path up to the first folder below the root that bears an artifact name, or null.
    private static string? OutermostArtifact(string root, string path, HashSet<string> names)
    {
        int start = root.TrimEnd('\\', '/').Length + 1;
        while (start < path.Length)
        {
            int end = path.IndexOfAny(['\\', '/'], start);
            if (end < 0)
                end = path.Length;
            if (names.Contains(path[start..end]))
                return path[..end];
            start = end + 1;
        }

        return null;
    }
}
