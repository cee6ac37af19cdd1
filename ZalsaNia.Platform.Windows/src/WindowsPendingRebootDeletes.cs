using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// Stages deletions for the next restart with <c>MoveFileEx(MOVEFILE_DELAY_UNTIL_REBOOT)</c>, which
/// Windows records in <c>HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\PendingFileRenameOperations</c>
/// as a pair of strings: <c>\??\</c> plus the path, then an empty target. Cancelling takes those pairs
/// back out of that value. Both need administrator rights.
/// </summary>
internal sealed class WindowsPendingRebootDeletes : IPendingRebootDeletes
{
    private const uint MoveFileDelayUntilReboot = 0x4;
    private const string SessionManagerKey = @"SYSTEM\CurrentControlSet\Control\Session Manager";
    private const string PendingValue = "PendingFileRenameOperations";
    private const string NtPrefix = @"\??\";

    public bool TrySchedule(string path) => MoveFileExW(path, null, MoveFileDelayUntilReboot);

    public IReadOnlySet<string> Cancel(IReadOnlyCollection<string> paths)
    {
        var wanted = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        var cancelled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(SessionManagerKey, writable: true);
            if (key?.GetValue(PendingValue) is not string[] operations)
                return cancelled;

            var kept = new List<string>(operations.Length);
            for (var i = 0; i < operations.Length; i += 2)
            {
                // Only deletions (an empty target) are ours to take back; renames stay as they are.
                var source = operations[i].StartsWith(NtPrefix, StringComparison.Ordinal) ? operations[i][NtPrefix.Length..] : operations[i];
                if (i + 1 < operations.Length && operations[i + 1].Length == 0 && wanted.Contains(source))
                {
                    cancelled.Add(source);
                    continue;
                }

                kept.AddRange(operations.Skip(i).Take(2));
            }

            if (cancelled.Count == 0)
                return cancelled;
            if (kept.Count == 0)
                key.DeleteValue(PendingValue, throwOnMissingValue: false);
            else
                key.SetValue(PendingValue, kept.ToArray(), RegistryValueKind.MultiString);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Without write access nothing was taken back.
            cancelled.Clear();
        }

        return cancelled;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool MoveFileExW(string lpExistingFileName, string? lpNewFileName, uint dwFlags);
}
