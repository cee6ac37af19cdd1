namespace ZalsaNia.Core.Workspaces;

/// <summary>The outcome of a clean: how many artifact folders were recycled and the bytes they held.</summary>
public sealed record ProjectArtifactCleanResult(int Count, long ReclaimedBytes);
