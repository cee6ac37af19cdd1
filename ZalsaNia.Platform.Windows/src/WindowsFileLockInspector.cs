using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Platform.Windows;

/// <summary>Reports which processes are holding a path open via the Windows Restart Manager
/// (<c>rstrtmgr.dll</c>).</summary>
/// <remarks>
/// Every failure path degrades to an empty list — the inspector is advisory and must never throw into
/// the deletion pipeline.
/// </remarks>
public sealed class WindowsFileLockInspector : IFileLockInspector
{
    /// <summary>
    /// A null or blank path gives an empty list without ever opening a Restart Manager session.
    /// </summary>
    public IReadOnlyList<LockingProcess> GetLockingProcesses(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return Array.Empty<LockingProcess>();
        // The blanket catch keeps interop and marshalling faults from reaching the deletion
        // pipeline.
        try { return Query(path); }
        catch { return Array.Empty<LockingProcess>(); }
    }

    private static IReadOnlyList<LockingProcess> Query(string path)
    {
        // When no session can be started, no session handle exists, so there is nothing to end.
        if (!RestartManagerInterop.TryStartSession(out var session)) return Array.Empty<LockingProcess>();
        try
        {
            // Only one file is registered, so every holder returned relates to this path.
            string[] resources = [path];
            if (RestartManagerInterop.RmRegisterResources(session, (uint)resources.Length, resources,
                                                          0, null, 0, null) != RestartManagerInterop.ErrorSuccess)
            {
                return Array.Empty<LockingProcess>();
            }

            var holders = new List<LockingProcess>();
            // Identity resolution stays in the interop layer; the public inspector surface
            // exposes only ZalsaNia.Core types so consumers don't leak vendor-interop types.
            holders.AddRange(RestartManagerInterop.GetHolders(session).Select(h => h.Process));

            return holders.AsReadOnly();
        }
        finally
        {
            // This always runs once the session exists, including early returns, so sessions never
            // leak.
            RestartManagerInterop.RmEndSession(session);
        }
    }
}
