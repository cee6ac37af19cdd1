using System.Runtime.InteropServices;
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// Creates a System Restore point through <c>SRSetRestorePointW</c> (srclient.dll): begin an
/// application-uninstall change, which takes the snapshot, then end it at once. Every way it can go
/// wrong comes back as the result, never as an exception.
/// </summary>
/// <remarks>
/// Windows skips a new point when one was made in the last 24 hours and still reports success with
/// that earlier point, which then counts as Created: the removal is covered by it.
/// </remarks>
public sealed class WindowsRestorePointService : IRestorePointService
{
    private const int BeginSystemChange = 100;
    private const int EndSystemChange = 101;
    private const int ApplicationUninstall = 1;
    private const int MaxDescription = 256;

    private const int ErrorBadEnvironment = 10;
    private const int ErrorDiskFull = 112;
    private const int ErrorServiceDisabled = 1058;
    private const int ErrorTimeout = 1460;

    private readonly Func<bool> _enabled;

    /// <param name="enabled">Read before each removal; when it says no, no point is made and the result is Skipped.</param>
    public WindowsRestorePointService(Func<bool> enabled)
    {
        _enabled = enabled;
    }

    public Task<RestorePointResult> CreateAsync(string description, CancellationToken ct = default) =>
        !_enabled()
            ? Task.FromResult(new RestorePointResult(RestorePointOutcome.Skipped))
            // The snapshot can take a minute; it runs off the caller's thread.
            : Task.Run(() => new RestorePointResult(Create(description ?? string.Empty)), ct);

    private static RestorePointOutcome Create(string description)
    {
        try
        {
            var begin = new RESTOREPOINTINFOW
            {
                dwEventType = BeginSystemChange,
                dwRestorePtType = ApplicationUninstall,
                szDescription = description.Length < MaxDescription ? description : description[..(MaxDescription - 1)],
            };
            if (!SRSetRestorePointW(ref begin, out var status))
            {
                return status.nStatus switch
                {
                    // Disabled, safe mode, or standby for lack of disk space.
                    ErrorServiceDisabled or ErrorBadEnvironment or ErrorDiskFull => RestorePointOutcome.Unavailable,
                    // Busy with another restore point.
                    ErrorTimeout => RestorePointOutcome.Skipped,
                    _ => RestorePointOutcome.Failed,
                };
            }

            var end = new RESTOREPOINTINFOW
            {
                dwEventType = EndSystemChange,
                dwRestorePtType = ApplicationUninstall,
                llSequenceNumber = status.llSequenceNumber,
                szDescription = string.Empty,
            };
            SRSetRestorePointW(ref end, out _);
            return RestorePointOutcome.Created;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Windows editions without System Restore lack srclient.dll.
            return RestorePointOutcome.Unavailable;
        }
    }

    // srrestoreptapi.h packs both structures to 1 byte.
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    private struct RESTOREPOINTINFOW
    {
        public int dwEventType;
        public int dwRestorePtType;
        public long llSequenceNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxDescription)]
        public string szDescription;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct STATEMGRSTATUS
    {
        public int nStatus;
        public long llSequenceNumber;
    }

    [DllImport("srclient.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SRSetRestorePointW(ref RESTOREPOINTINFOW pRestorePtSpec, out STATEMGRSTATUS pSMgrStatus);
}
