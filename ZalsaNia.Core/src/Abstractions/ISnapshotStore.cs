namespace ZalsaNia.Core.Abstractions;

/// <summary>Stores system snapshots so before/after comparisons can be taken.</summary>
public interface ISnapshotStore
{
    /// <summary>
    /// The returned id is the key for GetAsync and DeleteAsync.
    /// </summary>
    Task<long> SaveAsync(SystemSnapshot snapshot, string label, CancellationToken ct = default);
    Task<SystemSnapshot?> GetAsync(long id, CancellationToken ct = default);
    Task<IReadOnlyList<SnapshotInfo>> ListAsync(CancellationToken ct = default);
    Task DeleteAsync(long id, CancellationToken ct = default);
}
