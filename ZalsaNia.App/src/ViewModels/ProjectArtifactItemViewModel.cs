/*
 * Wraps a ProjectArtifact as a cleaner list row. The group label and formatted size are computed
 * once at construction, other properties read through to the artifact, and IsSelected is the only
 * settable state.
 */
using ZalsaNia.Core.Workspaces;

namespace ZalsaNia.App.ViewModels;

public sealed class ProjectArtifactItemViewModel : ICleanerRow
{
    public ProjectArtifactItemViewModel(ProjectArtifact artifact)
    {
        Artifact = artifact;
        // Rows whose artifacts share a Root get the same label.
        Group = $"Found in {artifact.Root}";
        SizeDisplay = ByteSizeFormatter.Format(artifact.SizeBytes);
    }

    public ProjectArtifact Artifact { get; }
    public string Kind => Artifact.Kind;
    public string Path => Artifact.Path;
    public string Group { get; }
    public string SizeDisplay { get; }
    public long SizeBytes => Artifact.SizeBytes;
    public string Title { get => this.Kind; }
    public string Detail { get => this.Path; }
    public bool IsSelected { get; set; }
}
