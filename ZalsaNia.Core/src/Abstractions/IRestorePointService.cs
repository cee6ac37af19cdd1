namespace ZalsaNia.Core.Abstractions;

/// <summary>
/// Surface for a best-effort safety net taken before a confirmed removal. Implementations return a skip/unavailable
/// result rather than throwing, since the snapshot infrastructure can legitimately be absent, disabled, or busy.
/// </summary>
public interface IRestorePointService
{
    /// <summary>
    /// Failure is reported through the result rather than thrown, so callers must check the
    /// outcome.
    /// </summary>
    Task<RestorePointResult> CreateAsync(string description, CancellationToken ct = default);
}
