using ZalsaNia.Core.Removal;

namespace ZalsaNia.Core.Abstractions;

/// <summary>
/// Surface for the confirmed-consent step that releases application processes holding a locked directory, so the guarded
/// remover can then delete it.
/// </summary>
public interface ILockReleaser
{
    /// <summary>
    /// This takes a batch of paths so one consent step covers every locked directory together.
    /// </summary>
    Task<LockReleaseResult> ReleaseAsync(IReadOnlyList<string> paths, CancellationToken ct = default);
}
