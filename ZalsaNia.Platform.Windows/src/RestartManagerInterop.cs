using System.Runtime.InteropServices;
using ZalsaNia.Core;
using ComFileTime = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// Thin P/Invoke layer over the Restart Manager, which reports which processes have a registered
/// file open.
/// </summary>
internal static class RestartManagerInterop
{
    // Win32 error values (restart-manager APIs return these straight, not via GetLastError).
    internal const int ErrorSuccess = 0;
    internal const int ErrorMoreData = 234;

    // Sizes from the Restart Manager docs — CCH_RM_MAX_APP_NAME is 255 *plus* the terminating NUL,
    // i.e. a 256-character buffer; CCH_RM_MAX_SVC_NAME is 63 + NUL = 64.
    private const int CchRmMaxAppName = 255;
    private const int CchRmMaxSvcName = 63;

    /// <summary>
    /// Declared here but not passed to any call in this file.
    /// </summary>
    internal const uint RmForceShutdown = 0x1;

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    internal static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[]? rgsFilenames,
        uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
        [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, out uint lpdwRebootReasons);

    [DllImport("rstrtmgr.dll")]
    internal static extern int RmShutdown(uint dwSessionHandle, uint lActionFlags, nint fnStatus);

    [DllImport("rstrtmgr.dll")]
    internal static extern int RmEndSession(uint pSessionHandle);

    internal static bool TryStartSession(out uint session)
    {
        // Each session gets a fresh random key, so concurrent inspections never share a session.
        var key = Guid.NewGuid().ToString("N");
        // Callers that get true own the session and must end it with RmEndSession, even when a
        // later step fails.
        return RmStartSession(out session, 0, key) == ErrorSuccess;
    }

    internal static IReadOnlyList<RmHolder> GetHolders(uint session)
    {
        uint needed = 0, count = 0;
        RM_PROCESS_INFO[]? buffer = null;
        var result = ErrorMoreData;
        // The process count can change between the probe and the fill call; retry a few times.
        for (var attempt = 0; attempt < 5 && result == ErrorMoreData; attempt++)
        {
            // The first pass sends a null buffer with count 0 purely to learn how many entries are
            // needed. Later passes hand back a buffer sized to the previous answer.
            result = RmGetList(session, out needed, ref count, buffer, out _);
            // A stable result must mean the buffer is populated — if the holder set shrank between the probe and fill
            // call, Windows returns ErrorSuccess with zero entries and we should break rather than allocate empty arrays.
            if (result == ErrorSuccess) break;
            if (result != ErrorMoreData) return Array.Empty<RmHolder>();
            // The buffer is reallocated to the newly reported size each pass, because holders may
            // have appeared since the last call.
            buffer = new RM_PROCESS_INFO[needed];
            count = needed;
        }
        // After five ErrorMoreData answers the result is still not success, so the caller gets an
        // empty list instead of a partial one.
        if (result != ErrorSuccess || buffer is null || count == 0) return Array.Empty<RmHolder>();

        // De-duplicate by PID: the same process can hold several resources and appear once per resource.
        var holders = new List<RmHolder>((int)count);
        var seen = new HashSet<int>();
        // Both bounds are checked because count comes from native code and must never index past
        // the managed array.
        for (var i = 0; i < count && i < buffer.Length; i++)
        {
            var pid = buffer[i].Process.dwProcessId;
            if (!seen.Add(pid)) continue;
            holders.Add(new RmHolder(buffer[i], new LockingProcess(pid, FriendlyName(buffer[i]), MapKind(buffer[i].ApplicationType))));
        }
        return holders;
    }

    /// <summary>
    /// Preference order is the app name, then the service short name, then the live process name,
    /// then a bare PID label. The last covers a process that has exited or cannot be opened.
    /// </summary>
    private static string FriendlyName(RM_PROCESS_INFO info)
    {
        if (!string.IsNullOrWhiteSpace(info.strAppName)) return info.strAppName;
        if (!string.IsNullOrWhiteSpace(info.strServiceShortName)) return info.strServiceShortName;
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(info.Process.dwProcessId);
            return process.ProcessName + ".exe";
        }
        catch { return $"PID {info.Process.dwProcessId}"; }
    }

    internal enum RM_APP_TYPE
    {
        RmUnknownApp = 0,
        RmMainWindow = 1,
        RmOtherWindow = 2,
        RmService = 3,
        RmExplorer = 4,
        RmConsole = 5,
        RmCritical = 1000,
    }

    /// <summary>
    /// Window, console and unknown types all collapse to Application; only the three types with
    /// their own handling stay distinct.
    /// </summary>
    private static LockingProcessKind MapKind(RM_APP_TYPE type) => type switch
    {
        RM_APP_TYPE.RmService => LockingProcessKind.Service,
        RM_APP_TYPE.RmExplorer => LockingProcessKind.Explorer,
        RM_APP_TYPE.RmCritical => LockingProcessKind.Critical,
        _ => LockingProcessKind.Application,
    };

    internal sealed record RmHolder(RM_PROCESS_INFO Info, LockingProcess Process)
    {
        /// <summary>The service short name, non-null only for a service holder.</summary>
        public string? ServiceName =>
            Info.ApplicationType == RM_APP_TYPE.RmService && !string.IsNullOrWhiteSpace(Info.strServiceShortName)
                ? Info.strServiceShortName
                : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RM_UNIQUE_PROCESS
    {
        public int dwProcessId;
        public ComFileTime ProcessStartTime;
    }

    /// <summary>
    /// Field order and sizes must match the native struct exactly, because RmGetList writes an
    /// array of them in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;

        /// <summary>
        /// The +1 adds room for the terminating NUL, giving a 256-character field; the service name
        /// field below is 64.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
        public string strAppName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
        public string strServiceShortName;

        public RM_APP_TYPE ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;

        /// <summary>
        /// The native field is a 4-byte BOOL, not a 1-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bRestartable;
    }
}
