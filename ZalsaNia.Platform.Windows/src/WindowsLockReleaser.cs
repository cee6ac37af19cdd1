using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Removal;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// Releases the locks that would otherwise keep a cleanup target from being deleted, through
/// the documented Restart Manager API: discover who holds a resource, ask a holder to
/// shut down so it can save its state, and escalate to a kill only when it does not.
/// A shell that was stopped along the way is started again.
/// </summary>
public sealed class WindowsLockReleaser : ILockReleaser
{
    /// <summary>
    /// Caps how many files one Restart Manager session registers, so larger selections are cut
    /// down to the most binary-looking files — the ones that can hold a lock.
    /// </summary>
    private const int MaxRegisteredFiles = 512;

    /// <summary>
    /// Bounds the directory walk by work rather than by results: a build-output tree can hold
    /// hundreds of thousands of entries, so the scan stops once this many entries have been
    /// examined.
    /// </summary>
    private const int MaxScannedDirectoryEntries = 20000;

    /// <summary>Restart Manager's force-shutdown flag.</summary>
    private const uint RmForceShutdown = 1;

    /// <summary>
    /// Extensions of the files that can actually hold a running module open. Build output is
    /// mostly intermediates, and registering every one of them burns the 512-resource cap before
    /// it reaches the binaries that matter.
    /// </summary>
    private static readonly ImmutableHashSet<string> BinaryExtensions = ImmutableHashSet.Create(
        StringComparer.OrdinalIgnoreCase,
        ".exe", ".dll", ".sys", ".ocx", ".cpl", ".drv", ".node", ".pyd");

    private readonly Func<bool> _enabled;

    /// <param name="enabled">Read before each release; when it says no, no program is closed.</param>
    public WindowsLockReleaser(Func<bool> enabled)
    {
        _enabled = enabled;
    }

    /// <summary>
    /// Returns the empty result at once for an empty list, or when closing programs is turned off,
    /// without starting a thread. Otherwise the whole walk and all Restart Manager calls run on the
    /// thread pool, because each of them blocks.
    /// </summary>
    public Task<LockReleaseResult> ReleaseAsync(IReadOnlyList<string> paths, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (paths.Count == 0 || !_enabled())
            return Task.FromResult(LockReleaseResult.Empty);

        // Every call opens its own Restart Manager session, so concurrent releases on different
        // paths may freely overlap.
        return Task.Run(() => Release(paths, ct), ct);
    }

    private static LockReleaseResult Release(IReadOnlyList<string> paths, CancellationToken ct)
    {
        try
        {
            var files = ExpandToFiles(paths, ct);
            if (files.Length == 0)
                return LockReleaseResult.Empty;

            // Holders come back for the whole registered set, so one process that locks several
            // files can show up more than once. Later steps match holders by process id, not by
            // count.
            var holders = FindHolders(files);
            if (holders.Count == 0)
                return LockReleaseResult.Empty;

            // Holders the policy protects, and this application's own processes, are reported
            // rather than ended.
            var (attempted, skipped) =
                LockReleasePolicy.Partition(holders.Select(h => h.Process), OwnProcessIds());
            if (attempted.Length == 0)
                return new LockReleaseResult(ImmutableArray<LockingProcess>.Empty, skipped, ImmutableArray<LockingProcess>.Empty, ShellRestarted: false);

            // The policy answers in LockingProcess values, but the shutdown needs the Restart
            // Manager records, so the two are joined again by process id.
            var allowed = attempted.Select(a => a.ProcessId).ToHashSet();
            var toStop = holders.Where(h => allowed.Contains(h.Process.ProcessId)).ToArray();

            ct.ThrowIfCancellationRequested();

            // The shutdown request gives a process the chance to save its state, so it always
            // runs before any kill.
            ShutDown(toStop);

            // Asking again after the shutdown gives the remainder to escalate against.
            var stillHolding = FindHolders(files).Select(h => h.Process.ProcessId).ToHashSet();

            var (stopped, escalated) = Escalate(toStop, stillHolding, files, ct);
            var shellRestarted = stopped.Any(p => p.Kind == LockingProcessKind.Explorer) && RestartShell();

            return new LockReleaseResult(stopped, skipped, escalated, shellRestarted);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the one failure passed on to the caller. The catch below turns every
            // other failure into the empty result.
            throw;
        }
        catch
        {
            // A lock hint is advisory, so a Restart Manager failure must never fail the removal
            // result that was produced alongside it.
            return LockReleaseResult.Empty;
        }
    }

    /// <summary>
    /// Registers the resolved files and asks the Restart Manager who is holding any of them.
    /// </summary>
    private static IReadOnlyList<RestartManagerInterop.RmHolder> FindHolders(string[] files)
    {
        if (!RestartManagerInterop.TryStartSession(out var session))
            return [];

        try
        {
            // A nonzero return means registration failed, so the holder list counts as empty
            // rather than partial.
            if (RestartManagerInterop.RmRegisterResources(session, (uint)files.Length, files, 0, null, 0, null) != RestartManagerInterop.ErrorSuccess)
                return [];

            return RestartManagerInterop.GetHolders(session);
        }
        finally
        {
            // The session is ended on every path, including the early returns, so no session
            // handle outlives the call.
            RestartManagerInterop.RmEndSession(session);
        }
    }

    /// <summary>
    /// Shuts the holders down through a session of their own. Holders registered as services
    /// are registered by service name; every other holder is registered as a process.
    /// </summary>
    private static void ShutDown(RestartManagerInterop.RmHolder[] toStop)
    {
        if (!RestartManagerInterop.TryStartSession(out var session))
            return;

        try
        {
            // One service can appear under several holders, so service names are deduplicated
            // without regard to case. A holder with a service name is registered only by that
            // name, never also as a process.
            var services = toStop.Select(h => h.ServiceName).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var processes = toStop.Where(h => h.ServiceName is null).Select(h => h.Info.Process).ToArray();

            // Zero counts are passed with null arrays, not empty arrays, so a list with no
            // processes or no services still registers the other kind.
            if (RestartManagerInterop.RmRegisterResources(session, 0, null, (uint)processes.Length, processes.Length > 0 ? processes : null, (uint)services.Length, services.Length > 0 ? services : null) != RestartManagerInterop.ErrorSuccess)
                return;

            // The return code is ignored on purpose. The next FindHolders call, not this result,
            // decides who is still holding a file.
            RestartManagerInterop.RmShutdown(session, RmForceShutdown, IntPtr.Zero);
        }
        finally
        {
            RestartManagerInterop.RmEndSession(session);
        }
    }

    /// <summary>
    /// Ends every holder that still holds a file after the shutdown, then sorts the holders into
    /// stopped and escalated by whether they still hold one.
    /// </summary>
    private static (ImmutableArray<LockingProcess> Stopped, ImmutableArray<LockingProcess> Escalated) Escalate(
        RestartManagerInterop.RmHolder[] toStop,
        HashSet<int> stillHolding,
        string[] files,
        CancellationToken ct)
    {
        var stopped = ImmutableArray.CreateBuilder<LockingProcess>();
        var escalated = ImmutableArray.CreateBuilder<LockingProcess>();

        // Only holders that outlived the shutdown request are killed. A holder that released its
        // lock is left alone even if it is still running.
        var remaining = toStop.Where(h => stillHolding.Contains(h.Process.ProcessId)).ToArray();
        foreach (var holder in remaining)
        {
            ct.ThrowIfCancellationRequested();
            TryKill(holder.Process.ProcessId);
        }

        // The check is repeated only if something was killed. Otherwise the answer from after the
        // shutdown already stands.
        var holding = remaining.Length > 0
            ? FindHolders(files).Select(h => h.Process.ProcessId).ToHashSet()
            : stillHolding;

        // A holder is counted as escalated when it still holds a file after every step, whether or
        // not the kill worked. All other holders count as stopped.
        foreach (var holder in toStop)
        {
            if (holding.Contains(holder.Process.ProcessId))
                escalated.Add(holder.Process);
            else
                stopped.Add(holder.Process);
        }

        return (stopped.ToImmutable(), escalated.ToImmutable());
    }

    private static void TryKill(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            process.Kill();
            // The wait is capped at 5000 ms, so one process that hangs cannot stall the whole
            // release. The next holder check shows whether it really let go.
            process.WaitForExit(5000);
        }
        catch
        {
            // The holder exited on its own, or this process may not end it.
        }
    }

    /// <summary>
    /// A shell that was stopped is restarted rather than left missing, and only when no
    /// explorer process is already running.
    /// </summary>
    private static bool RestartShell()
    {
        try
        {
            // Any running explorer, even an unrelated one, stops the restart. That avoids starting
            // a second shell.
            if (Process.GetProcessesByName("explorer").Length > 0)
                return false;

            // The shell is started with shell execute, so explorer.exe is found on the system path
            // rather than needed as a full path.
            using var shell = Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true });
            return shell is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// This process plus every other process of the same name, so a lock another copy of this
    /// application holds is protected rather than escalated.
    /// </summary>
    private static IReadOnlySet<int> OwnProcessIds()
    {
        var ids = new HashSet<int> { Environment.ProcessId };

        try
        {
            using var self = Process.GetCurrentProcess();
            // A failure here still leaves this process's own id in the set, because that id was
            // added before the try.
            foreach (var sibling in Process.GetProcessesByName(self.ProcessName))
            {
                using (sibling)
                    ids.Add(sibling.Id);
            }
        }
        catch
        {
            // Protection against one's own siblings is best-effort.
        }

        return ids;
    }

    /// <summary>
    /// Restart Manager registers files, so each selected path is resolved to the real files
    /// its removal would touch. A reparse point is never followed, which keeps the resolved
    /// set inside the selected roots.
    /// </summary>
    private static string[] ExpandToFiles(IReadOnlyList<string> paths, CancellationToken ct)
    {
        var files = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();

            // Blank entries are skipped, and a path that fails while being checked is dropped. One
            // bad entry never stops the rest from resolving.
            if (string.IsNullOrWhiteSpace(path))
                continue;

            try
            {
                // A path that is neither a directory nor a file resolves to nothing. The seen set
                // keeps a file out of the list twice, even when it is reached from two selected
                // roots.
                if (Directory.Exists(path))
                    CollectFiles(path, files, seen, ct);
                else if (File.Exists(path) && seen.Add(path))
                    files.Add(path);
            }
            catch
            {
            }
        }

        // Binary files are kept first, and within an equal extension class the walk's
        // breadth-first order wins through the stable sort.
        if (files.Count > MaxRegisteredFiles)
            return files.OrderByDescending(f => BinaryExtensions.Contains(Path.GetExtension(f))).Take(MaxRegisteredFiles).ToArray();

        return files.ToArray();
    }

    private static void CollectFiles(string root, List<string> files, HashSet<string> seen, CancellationToken ct)
    {
        var pending = new Queue<string>();
        pending.Enqueue(root);
        var scanned = 0;

        // The scanned count is shared by files and subdirectories. For example, one folder with
        // 25000 files stops at 20000 entries and never queues its subdirectories.
        while (pending.Count > 0 && scanned < MaxScannedDirectoryEntries)
        {
            ct.ThrowIfCancellationRequested();
            var directory = pending.Dequeue();

            try
            {
                foreach (var file in Directory.EnumerateFiles(directory))
                {
                    if (++scanned >= MaxScannedDirectoryEntries)
                        break;

                    if (seen.Add(file))
                        files.Add(file);
                }

                foreach (var subdirectory in Directory.EnumerateDirectories(directory))
                {
                    if (++scanned >= MaxScannedDirectoryEntries)
                        break;

                    // A path whose attributes cannot be read counts as a reparse point, so the
                    // walk never goes into it.
                    if (!IsReparsePoint(subdirectory))
                        pending.Enqueue(subdirectory);
                }
            }
            catch
            {
            }
        }
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }
        catch
        {
            return true;
        }
    }
}
