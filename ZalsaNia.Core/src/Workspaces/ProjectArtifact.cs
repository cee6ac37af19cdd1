namespace ZalsaNia.Core.Workspaces;

/// <summary>One build or dependency folder found inside a recorded project; Kind is the folder's name.</summary>
public sealed record ProjectArtifact(string Root, string Kind, string Path, long SizeBytes);
