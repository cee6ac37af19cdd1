/*
 * Saves each application that needs a reboot as a pending uninstall stamped with the clock's
 * current UTC time, read per application. It then asks the scheduler once to resume at the next
 * logon.
 */
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Removal;

public sealed class RebootResumeService
{
    private IPendingUninstallStore _store;
    private IResumeScheduler _scheduler;
    private IClock _clock;
    public RebootResumeService(IPendingUninstallStore store, IResumeScheduler scheduler, IClock clock)
    {
        _store = store;
        _scheduler = scheduler;
        _clock = clock;
    }

    public async Task RecordAsync(IReadOnlyList<InstalledApplication> rebootRequiredApps, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rebootRequiredApps);

        // An empty list saves nothing and schedules nothing.
        if (rebootRequiredApps.Count == 0)
            return;

        foreach (var app in rebootRequiredApps)
        {
            await this._store.SaveAsync(new PendingUninstall(app, this._clock.UtcNow), ct).ConfigureAwait(false);
        }

        // Reached only after every save completes; a failing save skips scheduling.
        this._scheduler.ScheduleResumeOnNextLogon();
    }
}
