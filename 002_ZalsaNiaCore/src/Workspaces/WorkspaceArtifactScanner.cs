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

    /// <summary>Every artifact folder under the existing roots, sized by the files inside it.</summary>
    public IReadOnlyList<ProjectArtifact> Scan()
    {
        var names = new HashSet<string>(_options.ArtifactNames, StringComparer.OrdinalIgnoreCase);
        var artifacts = new List<ProjectArtifact>();

        foreach (string root in _roots.DiscoverRoots().Where(r => !string.IsNullOrWhiteSpace(r)))
        {
            if (_fileSystem.Exists(root))
                Collect(root, root, names, artifacts);
        }

        return artifacts;
    }

    // An artifact folder is not searched further, so a node_modules inside node_modules is counted once,
    // as part of the outer one.
    private void Collect(string root, string directory, HashSet<string> names, List<ProjectArtifact> artifacts)
    {
        foreach (FileSystemEntry child in _fileSystem.EnumerateChildren(directory).Where(e => e.IsDirectory))
        {
            string name = Path.GetFileName(child.FullPath.TrimEnd('\\', '/'));
            if (!names.Contains(name))
            {
                Collect(root, child.FullPath, names, artifacts);
                continue;
            }

            long size = _fileSystem.Enumerate(child.FullPath)
                .Where(e => !e.IsDirectory)
                .Sum(e => e.SizeBytes);
            artifacts.Add(new ProjectArtifact(root, name, child.FullPath, size));
        }
    }
}
