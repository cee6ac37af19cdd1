/*
 * Carries the artifact names given to a workspace scan, as an immutable list.
 */
using System.Collections.Immutable;

namespace ZalsaNia.Core.Workspaces;

public sealed record WorkspaceScanOptions(
    ImmutableArray<string> ArtifactNames);
