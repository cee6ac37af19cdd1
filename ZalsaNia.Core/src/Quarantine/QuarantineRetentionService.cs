using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Removal;

namespace ZalsaNia.Core.Quarantine;

/// <summary>
/// Enforces the quarantine bin's retention window. Quarantined items are recoverable,
/// but the bin must not grow without bound, so entries older than a fixed window are
/// deleted for real. This is the one place the never-deletes-without-approval invariant
/// has a deliberate, bounded exception: the caller always supplies the age cutoff.
/// </summary>
public sealed class QuarantineRetentionService
{
    private readonly IQuarantineStore           store;
    private readonly IClock                     clock;

    public QuarantineRetentionService(
        IQuarantineStore            store,
        IClock                      clock)
    {
        this.store      = store;
        this.clock      = clock;
    }

    /// <summary>
    /// Deletes every quarantined entry older than <paramref name="maxAge"/>, returning
    /// how many were purged. A non-positive or null <paramref name="maxAge"/> disables
    /// the purge (retention turned off) and deletes nothing.
    /// </summary>
    public async Task<int> PurgeExpiredAsync(TimeSpan? maxAge, CancellationToken ct = default)
    {
        // A null window or one of zero or less returns 0 before the store is listed, so disabled
        // retention makes no store calls.
        if (maxAge is not { } window || window <= TimeSpan.Zero)
        {
            return 0;
        }

        // An entry is kept only when it is strictly newer than the cutoff. With a 30-day window,
        // an entry exactly 30 days old equals the cutoff and is deleted.
        var cutoff = clock.UtcNow - window;
        var entries = await store.ListAsync(ct).ConfigureAwait(false);

        var purged = 0;
        foreach (var entry in entries)
        {
            // A cancel stops between deletes; entries already deleted stay deleted and are not
            // counted in any returned total, since the exception propagates.
            ct.ThrowIfCancellationRequested();

            if (entry.QuarantinedAt > cutoff)
            {
                continue;
            }

            // A throwing delete ends the purge, and later expired entries wait for the next run.
            await store.DeleteAsync(entry.Token, ct).ConfigureAwait(false);
            purged++;
        }

        return purged;
    }
}
