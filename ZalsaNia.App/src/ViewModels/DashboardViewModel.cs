/*
 * Feeds a dashboard from three shared collections and a scan command. The installed, quarantine
 * and monitored counts are read live and re-raised whenever those collections change. A scan runs
 * the junk, cache and autorun scanners on a background thread, then reloads the traced and
 * quarantine lists. It then rebuilds the reclaim strip, the health score with its factors, and the
 * fixed-disk list. IsScanning blocks overlapping scans, and only scans after the first successful
 * one raise a completion toast.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.Core.Autoruns;
using ZalsaNia.Core.DevTools;
using ZalsaNia.Core.Junk;

namespace ZalsaNia.App.ViewModels;

// Brushes frozen ONCE at class init — not per VM/render.
public sealed partial class DashboardViewModel : ObservableObject
{
    private static readonly Brush Green = Frozen("#34D399");
    private static readonly Brush Amber = Frozen("#FBBF24");
    private static readonly Brush Red = Frozen("#F87171");
    private static readonly Brush Indigo = Frozen("#6366F1");

    private readonly MainViewModel _programs;
    private readonly QuarantineViewModel _quarantine;
    private readonly JunkScanner _junk;
    private readonly DevToolCacheScanner _caches;
    private readonly AutorunScanner _autorun;
    private readonly TracedProgramsViewModel _traced;
    private readonly IToastService _toasts;

    /// <summary>
    /// Set only after a scan succeeds, because the catch returns first, so the first successful
    /// scan completes without a toast.
    /// </summary>
    private bool _firstScanDone;

    public DashboardViewModel(MainViewModel programs, QuarantineViewModel quarantine,
                              JunkScanner junk, DevToolCacheScanner caches,
                              AutorunScanner autorun, TracedProgramsViewModel traced,
                              IToastService toasts)
    {
        _programs = programs;
        _quarantine = quarantine;
        _junk = junk;
        _caches = caches;
        _autorun = autorun;
        _traced = traced;
        _toasts = toasts;

        // Repaint the hero/cards whenever the underlying collections change.
        _programs.Apps.CollectionChanged += (_, _) => OnPropertyChanged(nameof(InstalledCount));
        _quarantine.Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(QuarantineCount));
        _traced.Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(MonitoredCount));
    }

    // These read their source lazily from the shared collections.
    public int InstalledCount => _programs.Apps.Count;
    public int QuarantineCount => _quarantine.Items.Count;
    public int MonitoredCount => _traced.Items.Count;

    // Pinned strip — reuses the shared traced collection.
    public ObservableCollection<TracedProgramViewModel> Monitored => _traced.Items;

    [ObservableProperty] private int _startupCount;
    public ObservableCollection<ReclaimSegmentViewModel> ReclaimSegments { get; } = [];
    [ObservableProperty] private string _reclaimableTotalDisplay = "—";
    [ObservableProperty] private int _healthScore;
    [ObservableProperty] private string _healthStatus = "Scanning…";
    [ObservableProperty] private Brush _healthBrush = Amber;
    public ObservableCollection<HealthFactorViewModel> Factors { get; } = [];
    public ObservableCollection<DiskViewModel> Disks { get; } = [];
    [ObservableProperty] private bool _isScanning;

    [RelayCommand]
    private async Task ScanAllAsync()
    {
        // Re-entry guard; the finally block always clears the flag, even when a scan throws.
        if (IsScanning) return;
        IsScanning = true;
        try
        {
            // Heavy scans OFF the UI thread so the shell stays responsive.
            var (junkBytes, cacheBytes, startup) = await Task.Run(() =>
            {
                // The three scans run one after another inside a single background task, and each
                // result is reduced to one number.
                var j = _junk.Scan().Sum(i => i.SizeBytes);
                var c = _caches.Scan().Sum(c => c.SizeBytes);
                var a = _autorun.Scan().Count(e => e.IsEnabled);
                return (j, c, a);
            }).ConfigureAwait(true);

            // ConfigureAwait(true) resumes on the captured context, so these property and
            // collection updates happen back on the UI thread.
            StartupCount = startup;
            // Refresh the shared traced collection for the monitored count.
            await _traced.LoadCommand.ExecuteAsync(null);
            OnPropertyChanged(nameof(MonitoredCount));
            // The quarantine list otherwise loads only on its own screen; the count, the rail's
            // badge and the Quarantine factor read it.
            await _quarantine.LoadCommand.ExecuteAsync(null);
            // This must come after the quarantine load, because BuildHealth reads QuarantineCount
            // for its Quarantine factor.
            BuildReclaim(junkBytes, cacheBytes);
            BuildHealth(junkBytes + cacheBytes, startup);
            LoadDisks();
        }
        catch (Exception ex)
        {
            // The earlier segments, factors and disks stay as they were, and this return skips the
            // completion toast and leaves _firstScanDone unchanged.
            HealthStatus = "Scan failed";
            _toasts.Show("Scan failed", ex.Message, ToastKind.Warning);
            return;
        }
        finally { IsScanning = false; }

        // The first successful scan finishes silently and later ones report the reclaimable total.
        if (_firstScanDone)
            _toasts.Show("Scan complete", $"{ReclaimableTotalDisplay} reclaimable found", ToastKind.Success);
        _firstScanDone = true;
    }

    private void BuildReclaim(long junkBytes, long cacheBytes)
    {
        // A source adds a segment only when its size is above zero, but the total text is still
        // formatted when both are zero.
        ReclaimSegments.Clear();
        if (junkBytes > 0) ReclaimSegments.Add(new("Junk files", Green, junkBytes, "cleanup:junk"));
        if (cacheBytes > 0) ReclaimSegments.Add(new("Developer caches", Indigo, cacheBytes, "cleanup:caches"));
        ReclaimableTotalDisplay = ByteSizeFormatter.Format(junkBytes + cacheBytes);
    }

    private void BuildHealth(long reclaimableBytes, int startup)
    {
        // Calm, honest score — never scolding, never inflated toward "100".
        var reclaimPenalty = Math.Min(28, reclaimableBytes / 1_000_000_000d * 0.4);
        var startupPenalty = Math.Min(18, startup * 2d);
        HealthScore = (int)Math.Round(Math.Clamp(100 - reclaimPenalty - startupPenalty, 0, 100));

        (HealthStatus, HealthBrush) = HealthScore >= 80 ? ("Healthy", Green)
            : HealthScore >= 60 ? ("Needs attention", Amber)
            : ("Action needed", Red);

        Factors.Clear();
        // The factor bar is 100 minus three times the penalty, so 10 GB gives 88. It turns amber
        // once the penalty reaches 14, which is 35 GB.
        Factors.Add(new("Junk & cache", reclaimPenalty < 14 ? Green : Amber,
            Math.Clamp(100 - reclaimPenalty * 3, 0, 100), ByteSizeFormatter.Format(reclaimableBytes)));
        // Each entry takes 9 points off the bar, so 5 entries give 55 and show amber, since only 4
        // or fewer stay green.
        Factors.Add(new("Startup load", startup <= 4 ? Green : Amber,
            Math.Clamp(100 - startup * 9, 0, 100), $"{startup} apps"));
        // This factor is always green at 100 and only reports the current quarantine count.
        Factors.Add(new("Quarantine", Green, 100, $"{QuarantineCount} restorable"));
    }

    private void LoadDisks()
    {
        Disks.Clear();
        foreach (var d in DriveInfo.GetDrives())
        {
            // IsReady is checked before TotalSize is read, because DriveInfo throws when it reads
            // sizes on a drive that is not ready; removable, network and zero-size drives are
            // skipped.
            if (d is null || !d.IsReady || d.DriveType != DriveType.Fixed || d.TotalSize <= 0) continue;
            var used = d.TotalSize - d.TotalFreeSpace;
            var pct = (double)used / d.TotalSize * 100;
            var sub = $"{ByteSizeFormatter.Format(used)} of {ByteSizeFormatter.Format(d.TotalSize)} · {ByteSizeFormatter.Format(d.TotalFreeSpace)} free";
            // "C:\" is shown as "C:", and a drive is flagged once 85% or more of it is used.
            Disks.Add(new DiskViewModel(d.Name.TrimEnd('\\'), sub, pct, pct >= 85));
        }
    }

    private static Brush Frozen(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush is immutable and can be shared by every instance and thread without
        // change notifications.
        b.Freeze();
        return b;
    }
}
