using ZalsaNia.Core.Removal;

namespace ZalsaNia.Core.Abstractions;

/// <summary>
/// Surface over the store of in-flight uninstalls, so a multi-stage uninstall (including the post-reboot leftover
/// removal) can survive a process restart.
/// </summary>
/// <remarks>
/// <para>
/// The uninstall is long-running and gets interrupted in the middle of nearly every real uninstall: the vendor
/// installer runs elsewhere, some go through Windows Installer's Restart Manager and terminate this process to
/// close applications holding files, and any of them can ask for a reboot. This store records the user's
/// <em>intent</em> up front so that none of that is fatal.
/// </para>
/// <para>
/// Implementations are expected to be tolerant of absence: a missing backing store reads as empty, never an error.
/// The feature is purely additive, and a launch with nothing pending must behave exactly as before it existed.
/// </para>
/// </remarks>
public interface IPendingUninstallStore
{
    /// <summary>Adds an entry to what is pending; an earlier entry for the same application is replaced.</summary>
    /// <remarks>A batch records each of its applications that needs a restart, so all of them resume.</remarks>
    Task SaveAsync(PendingUninstall pending, CancellationToken ct = default);

    /// <summary>Lists what is pending, ordered by when it was recorded. Empty when nothing is.</summary>
    Task<IReadOnlyList<PendingUninstall>> ListAsync(CancellationToken ct = default);

    /// <summary>Clears the pending record.</summary>
    /// <remarks>Idempotent — clearing an empty store is not an error.</remarks>
    Task ClearAsync(CancellationToken ct = default);
}
