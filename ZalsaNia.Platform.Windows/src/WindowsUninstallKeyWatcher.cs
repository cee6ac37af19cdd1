/*
 * Watches a set of registry keys for subkeys being added or removed, and raises one debounced
 * Changed event for each burst of such changes. Start opens each root that exists and gives it a
 * background thread running WatchLoop. Each thread re-arms a native notification, waits on it or
 * on the shared stop handle, and calls RaiseDebounced, which restarts one shared timer. Stop
 * signals the handle, joins the threads and releases the keys, the timer and the handle. Dispose
 * stops the watcher and blocks any later Start, and _gate serializes Start, Stop and
 * RaiseDebounced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Win32;
using ZalsaNia.Core;
using ZalsaNia.Core.Detection;
using RegistryHive = ZalsaNia.Core.RegistryHive;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// Watches the Uninstall registry roots (native, WOW6432Node and per-user) and
/// invokes <see cref="Changed"/> (debounced) whenever a subkey is added or removed.
/// Raises the same <see cref="EventArgs"/> instance for every event.
/// </summary>
public sealed class WindowsUninstallKeyWatcher : IUninstallEventSource, IDisposable
{
    private static readonly (RegistryHive Hive, string Path)[] DefaultRoots =
    [
        (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
    ];

    // REG_NOTIFY_CHANGE_NAME - add/delete subkeys under the target key.
    private const uint RegNotifyChangeName = 0x00000001;

    private readonly object _gate = new();
    private readonly List<RegistryKey> _openKeys = [];
    private readonly List<Thread> _threads = [];
    private readonly (RegistryHive Hive, string Path)[] _roots;
    private readonly TimeSpan _debounce;
    private ManualResetEventSlim? _stop;
    private Timer? _debounceTimer;
    private bool _started;
    private bool _disposed;

    public WindowsUninstallKeyWatcher()
        : this(DefaultRoots, TimeSpan.FromSeconds(1.5))
    {
    }

    internal WindowsUninstallKeyWatcher(IReadOnlyList<(RegistryHive Hive, string Path)> roots, TimeSpan debounce)
    {
        // The roots are copied, so later changes to the caller's list do not alter what is
        // watched.
        _roots = [.. roots];
        _debounce = debounce;
    }

    public event EventHandler? Changed;

    public void Start()
    {
        lock (_gate)
        {
            // Repeat calls do nothing; after Stop, Start can run again, but never after Dispose.
            if (_started || _disposed)
            {
                return;
            }

            _started = true;
            _stop = new ManualResetEventSlim(false);

            foreach (var (hive, path) in _roots)
            {
                RegistryKey? key = TryOpen(hive, path);
                if (key is null)
                {
                    continue; // key missing or inaccessible - skip it.
                }

                // Keys are kept so that Stop can dispose them after their threads have been
                // joined.
                _openKeys.Add(key);
                var thread = new Thread(() => WatchLoop(key, _stop))
                {
                    IsBackground = true,
                    Name = "ZalsaNia.UninstallWatch"
                };
                _threads.Add(thread);
                thread.Start();
            }
        }
    }

    public void Stop()
    {
        List<Thread> toJoin;
        lock (_gate)
        {
            if (!_started)
            {
                return;
            }

            _started = false;
            _stop?.Set();
            // Threads are joined outside the lock because a worker may be waiting for _gate inside
            // RaiseDebounced; joining under the lock would stall each join up to its two-second
            // timeout.
            toJoin = [.. _threads];
        }

        foreach (var thread in toJoin)
        {
            // The worker wakes up when the stop handle is signalled.
            thread.Join(TimeSpan.FromSeconds(2));
        }

        lock (_gate)
        {
            _threads.Clear();
            foreach (var key in _openKeys)
            {
                key.Dispose();
            }

            _openKeys.Clear();

            _debounceTimer?.Dispose();
            _debounceTimer = null;

            _stop?.Dispose();
            _stop = null;
        }
    }

    public void Dispose()
    {
        Stop();
        lock (_gate)
        {
            _disposed = true;
        }
    }

    [DllImport("advapi32.dll", EntryPoint = "RegNotifyChangeKeyValue", SetLastError = true)]
    private static extern int RegNotifyChangeKeyValue(
        Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey,
        [MarshalAs(UnmanagedType.Bool)] bool bWatchSubtree,
        uint dwNotifyFilter,
        Microsoft.Win32.SafeHandles.SafeWaitHandle hEvent,
        [MarshalAs(UnmanagedType.Bool)] bool fAsynchronous);

    private void WatchLoop(RegistryKey key, ManualResetEventSlim stop)
    {
        using var changeEvent = new AutoResetEvent(false);

        try
        {
            // The notification fires only once per registration, so it is re-registered on every
            // pass; with fAsynchronous true the call returns at once and later signals
            // changeEvent.
            while (!stop.IsSet)
            {
                // Watch the key itself for subkey name changes.
                int result = RegNotifyChangeKeyValue(
                    key.Handle,
                    bWatchSubtree: false,
                    dwNotifyFilter: RegNotifyChangeName,
                    hEvent: changeEvent.SafeWaitHandle,
                    fAsynchronous: true);

                // A nonzero result is a Win32 error code; the thread then ends, and this root
                // stays unwatched until Stop and Start open it again.
                if (result != 0)
                {
                    break; // registration failed (e.g. key deleted) - drop this watcher.
                }

                var handles = new WaitHandle[] { changeEvent, stop.WaitHandle };
                // Index 1 is the stop handle. If both handles are signalled, WaitAny reports index
                // 0, and the loop's stop check ends the thread after one more RaiseDebounced call.
                var signalled = WaitHandle.WaitAny(handles);
                if (signalled == 1)
                {
                    break; // stop requested
                }

                RaiseDebounced();
            }
        }
        catch
        {
            // best-effort watcher; never let it crash the service
        }
    }

    private void RaiseDebounced()
    {
        lock (_gate)
        {
            // Notifications that arrive after Stop has cleared _started are dropped.
            if (!_started)
            {
                return;
            }

            // The timer is created lazily; this constructor leaves it unarmed until Change sets a
            // due time, and the callback runs on a thread-pool thread outside _gate.
            _debounceTimer ??= new Timer(_ =>
            {
                Changed?.Invoke(this, EventArgs.Empty);
            });

            // Each call pushes the due time out again with no period, so a burst yields one event:
            // with a 1.5 s debounce, changes at 0 s, 1 s and 2 s raise Changed once, at about 3.5
            // s.
            _debounceTimer.Change(_debounce, Timeout.InfiniteTimeSpan);
        }
    }

    private static RegistryKey? TryOpen(RegistryHive hive, string keyPath)
    {
        try
        {
            // The 64-bit view keeps the native and WOW6432Node paths distinct even from a 32-bit
            // process; disposing baseKey leaves the returned subkey open.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHiveMapping.ToWin32(hive), RegistryView.Registry64);
            return baseKey.OpenSubKey(keyPath, writable: false);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Access and I/O failures give null, like a missing key, so Start skips that root.
            return null;
        }
    }
}
