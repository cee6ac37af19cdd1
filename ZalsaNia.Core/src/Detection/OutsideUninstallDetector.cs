using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Removal;

namespace ZalsaNia.Core.Detection;

/// <summary>
/// Watches the installed-app list for a program gone without ZalsaNia's
/// uninstaller (removed via Control Panel / Settings) and reports it once with
/// its leftovers — the remove transition only.
/// Caller-driven, not a background scheduler: <see cref="Prime"/> the
/// baseline once, then call <see cref="ReconcileAsync"/> when the user
/// re-surfaces. Stateful only in its in-memory id set (recreated per run);
/// persistence is the IIgnoredAppStore's job.
/// </summary>
public sealed class OutsideUninstallDetector
{
    private readonly ApplicationInventory _inventory;
    private readonly LeftoverScanner _leftoverScanner;
    private readonly SharedComponentGuard _sharedGuard;
    private readonly IIgnoredAppStore _ignoredApps;
    private Dictionary<string, InstalledApplication> _baseline;
    private bool _primed;

    public OutsideUninstallDetector(
        ApplicationInventory inventory,
        LeftoverScanner leftoverScanner,
        SharedComponentGuard sharedGuard,
        IIgnoredAppStore ignoredApps)
    {
        _inventory = inventory;
        _leftoverScanner = leftoverScanner;
        _sharedGuard = sharedGuard;
        _ignoredApps = ignoredApps;
        // Case-insensitive keys so an id whose casing differs between snapshots is not seen as a
        // removal plus a new install.
        _baseline = new Dictionary<string, InstalledApplication>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Record the current installed set as the baseline and arm detection.
    /// Prime once at service start, then reconcile on later opens.</summary>
    public void Prime()
    {
        _baseline = Snapshot();
        _primed = true;
    }

    /// <summary>
    /// Diff the current installed set against the baseline and report each program
    /// that disappeared (not ignored) with its SharedComponentGuard-applied leftover
    /// plan; advances the baseline to the current set. Unprimed calls prime and
    /// return empty.
    /// </summary>
    public async Task<IReadOnlyList<OutsideUninstallDetection>> ReconcileAsync(
        CancellationToken ct = default)
    {
        var current = Snapshot();

        // The first reconcile without a prior prime only records the baseline, since there is
        // nothing earlier to diff against.
        if (!_primed)
        {
            _baseline = current;
            _primed = true;
            return [];
        }

        IReadOnlySet<string> ignored = await _ignoredApps.GetIgnoredIdsAsync(ct).ConfigureAwait(false);
        var detections = new List<OutsideUninstallDetection>();

        foreach (KeyValuePair<string, InstalledApplication> baselined in _baseline)
        {
            (string baselineId, InstalledApplication baselineApp) = baselined;
            // Checked per app because each leftover scan may be slow; cancelling here leaves the
            // baseline unchanged.
            ct.ThrowIfCancellationRequested();
            // Only baseline ids missing from the current set are reported, so newly installed
            // programs never produce a detection. Ignored ids are skipped but still leave the
            // baseline below.
            if (current.ContainsKey(baselineId) || ignored.Contains(baselineId))
                continue;
            // The guard is applied to the raw leftover plan before it is reported.
            RemovalPlan plan = _sharedGuard.Apply(_leftoverScanner.Scan(baselineApp));
            detections.Add(new OutsideUninstallDetection(baselineApp, plan));
        }

        // Advancing the baseline even when detections exist makes each removal fire once; the next
        // reconcile no longer sees the app in the baseline.
        _baseline = current;
        return detections;
    }

    // Keyed case-insensitively, matching the constructor's baseline.
    private Dictionary<string, InstalledApplication> Snapshot() =>
        _inventory.Enumerate().ToDictionary(app => app.Id, StringComparer.OrdinalIgnoreCase);
}
