namespace ZalsaNia.Core.Abstractions;

/// <summary>Stores quarantined artifacts with their metadata in a restorable, named vault.</summary>
public interface IQuarantineStore
{
    /// <summary>
    /// The returned token is the only handle for a later restore or delete. A target that no
    /// longer exists throws <see cref="FileNotFoundException"/>: there is nothing to quarantine.
    /// </summary>
    Task<QuarantineToken> QuarantineAsync(RemovalAction action, CancellationToken ct = default);
    Task RestoreAsync(QuarantineToken token, CancellationToken ct = default);
    Task<IReadOnlyList<QuarantineEntry>> ListAsync(CancellationToken ct = default);
    Task DeleteAsync(QuarantineToken token, CancellationToken ct = default);
    /// <summary>
    /// This returns a count so callers can report how much was cleared.
    /// </summary>
    Task<long> DeleteAllAsync(CancellationToken ct = default);
}
