using Serilog;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core.Detection;

namespace ZalsaNia.App.Detection;

/// <summary>
/// Connects the outside-uninstall pipeline to the running app. Each change event from the
/// uninstall keys triggers one reconcile, and reconciles run one at a time. The monitor logs
/// what it finds and hands detections to the flyout host, unless the flyout is turned off.
/// <see cref="Pause"/> lets our own uninstallers run without their removals being reported back.
/// </summary>
public sealed class OutsideUninstallMonitor : IOutsideUninstallMonitor, IDisposable
{
    private readonly IUninstallEventSource _events;
    private readonly OutsideUninstallDetector _detector;
    private readonly IDetectionFlyout _flyout;
    private readonly IMonitoringSettings _settings;
    private readonly ISelfUninstallSignal _selfUninstall;
    /// <summary>
    /// With one slot, reconciles never overlap, and change events queue up behind the one that is
    /// running.
    /// </summary>
    private readonly SemaphoreSlim _reconcileGate = new(1, 1);

    /// <summary>
    /// This is a count, not a flag, so overlapping Pause scopes nest. Events are absorbed until
    /// every scope is disposed.
    /// </summary>
    private int _paused;
    private bool _started;

    public OutsideUninstallMonitor(
        IUninstallEventSource events, OutsideUninstallDetector detector,
        IDetectionFlyout flyout, IMonitoringSettings settings, ISelfUninstallSignal selfUninstall)
    {
        _events = events;
        _detector = detector;
        _flyout = flyout;
        _settings = settings;
        _selfUninstall = selfUninstall;
    }

    public void Start()
    {
        // When the setting is off, _started stays false, so a later Start can still begin
        // watching.
        if (_started) return;
        if (!_settings.WatchOutsideUninstalls)
        {
            Log.Information("Outside-uninstall watching is off in Settings — not started");
            return;
        }

        _started = true;
        // Prime runs before the handler is attached, so it always comes before the first
        // reconcile.
        _detector.Prime();
        _events.Changed += OnChanged;
        _events.Start();
        Log.Information("Outside-uninstall watch started");
    }

    /// <summary>Stops our own apps' uninstalls from being flagged. The returned scope holds
    /// both the pause and the self-uninstall signal until it is disposed.</summary>
    public IDisposable Pause()
    {
        var selfScope = _selfUninstall.Begin();
        Interlocked.Increment(ref _paused);
        return new Resumer(this, selfScope);
    }

    private void Resume(IDisposable selfScope)
    {
        selfScope.Dispose();
        // Prime runs before the count drops. Any reconcile that follows the pause therefore comes
        // after this prime.
        _detector.Prime();
        Interlocked.Decrement(ref _paused);
    }

    /// <summary>
    /// The event handler is async void, so the catch below keeps a failed reconcile from escaping
    /// it.
    /// </summary>
    private async void OnChanged(object? sender, EventArgs e)
    {
        await _reconcileGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Change events raised before Pause ran can still be waiting on this gate.
            // For that reason, the pause and the self-uninstall signal are checked only
            // after the gate has been taken.
            if (Volatile.Read(ref _paused) > 0 || _selfUninstall.InProgress)
            {
                Log.Debug("Uninstall keys changed during ZalsaNia's own removal — absorbed, not surfaced");
                _detector.Prime();
                return;
            }

            // Watching turned off in Settings takes effect at once: the change is taken in, not
            // reported.
            if (!_settings.WatchOutsideUninstalls)
            {
                _detector.Prime();
                return;
            }

            var found = await _detector.ReconcileAsync().ConfigureAwait(false);
            Log.Information("Uninstall keys changed — reconcile found {Count} outside removal(s)", found.Count);
            foreach (var d in found)
                Log.Information("Detected outside removal: {App} — {Leftovers} leftover item(s) found",
                    d.RemovedApp.DisplayName, d.Leftovers.Actions.Length);
            // The setting is read on each event, so a change takes effect without a restart. The
            // reconcile and its logging still run while the flyout is off.
            if (!_settings.ShowDetectionFlyout)
            {
                if (found.Count > 0)
                    Log.Information("Detection flyout suppressed (silent mode); leftovers will appear in Deep Clean");
                return;
            }
            foreach (var d in found)
                _flyout.Show(d, false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Outside-uninstall reconcile failed");
        }
        finally
        {
            // Dispose at shutdown may have ended the gate while this reconcile ran.
            try { _reconcileGate.Release(); }
            catch (ObjectDisposedException) { }
        }
    }

    public void Dispose()
    {
        // The handler is detached before the source is disposed.
        _events.Changed -= OnChanged;
        _events.Dispose();
        _reconcileGate.Dispose();
    }

    /// <summary>
    /// Returned by <see cref="Pause"/>. The first disposal ends the self-signal scope,
    /// primes the detector again and releases the pause. Any later disposal does nothing.
    /// </summary>
    private sealed class Resumer : IDisposable
    {
        private readonly OutsideUninstallMonitor _monitor;
        private readonly IDisposable _selfScope;
        private bool _done;

        public Resumer(OutsideUninstallMonitor monitor, IDisposable selfScope)
        {
            _monitor = monitor;
            _selfScope = selfScope;
        }

        public void Dispose()
        {
            // Only the first disposal resumes, so one Pause never lowers the count twice.
            if (_done) return;
            _done = true;
            _monitor.Resume(_selfScope);
        }
    }
}
