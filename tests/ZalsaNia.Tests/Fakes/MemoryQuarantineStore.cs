/*
 * Hands out fresh GUID-string tokens and maps each one to its action in a dictionary. Quarantined
 * mirrors the moved actions in order, so tests can assert on them. A restore drops the action from
 * both collections, while delete and delete-all only touch the dictionary.
 */
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Tests;

/// <summary>
/// Keeps quarantined actions in memory; a test can hook each move and make restores fail to
/// drive the orchestrator's cancel and rollback paths.
/// </summary>
internal sealed class MemoryQuarantineStore : IQuarantineStore
{
    private readonly Dictionary<QuarantineToken, RemovalAction> _items = [];

    public List<RemovalAction> Quarantined { get; } = [];
    public Action? AfterQuarantine { get; init; }
    public bool FailRestore { get; init; }

    public Task<QuarantineToken> QuarantineAsync(RemovalAction action, CancellationToken ct = default)
    {
        var token = new QuarantineToken(Guid.NewGuid().ToString("N"));
        _items[token] = action;
        Quarantined.Add(action);
        // The hook runs after the action is recorded, so a test can cancel or throw while the item
        // already counts as quarantined.
        AfterQuarantine?.Invoke();
        return Task.FromResult(token);
    }

    public Task RestoreAsync(QuarantineToken token, CancellationToken ct = default)
    {
        // Throwing before anything is removed leaves both collections untouched, so the action
        // stays visible in Quarantined after a failed rollback.
        if (FailRestore) throw new IOException("restore failed");
        Quarantined.Remove(_items[token]);
        _items.Remove(token);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<QuarantineEntry>> ListAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<QuarantineEntry>>(
            [.. _items.Select(i => new QuarantineEntry(i.Key, i.Value.Reason, DateTimeOffset.UnixEpoch, false))]);

    public Task DeleteAsync(QuarantineToken token, CancellationToken ct = default)
    {
        _items.Remove(token);
        return Task.CompletedTask;
    }

    public Task<long> DeleteAllAsync(CancellationToken ct = default)
    {
        long count = _items.Count;
        _items.Clear();
        return Task.FromResult(count);
    }
}
