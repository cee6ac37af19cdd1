using ZalsaNia.Core;

namespace ZalsaNia.App;

/// <summary>
/// Words the result notes for a quarantine that was rolled back because a running program held a
/// file open. The locked path comes out of the quarantine store's failure text
/// (<see cref="LockedFileMessage"/>); the programs holding it come from the caller's lock lookup.
/// </summary>
public static class LockedFileGuidance
{
    /// <summary>True when the failure text is the quarantine store's locked-file message.</summary>
    public static bool IsLockedFileFailure(string? failureReason) => ExtractLockedPath(failureReason) is not null;

    /// <summary>The locked path named in the failure text, or null for any other failure.</summary>
    public static string? ExtractLockedPath(string? failureReason)
        => failureReason is null ? null : LockedFileMessage.TryExtractPath(failureReason);

    public static string ForcedRollbackBody(string appName, string? failureReason,
        IReadOnlyList<LockingProcess> lockers, bool autoCloseLockedPrograms)
        => "ZalsaNia tried to force-remove " + appName + ", but a file it had to move is in use, so the whole run " +
           "was rolled back — nothing on your system was changed.\n\n" +
           LockDetail(failureReason, lockers, autoCloseLockedPrograms);

    public static string LeftoverRollbackNote(string? failureReason,
        IReadOnlyList<LockingProcess> lockers, bool autoCloseLockedPrograms)
        => "The leftover cleanup was rolled back because a file is in use — nothing was removed.\n" +
           LockDetail(failureReason, lockers, autoCloseLockedPrograms);

    /// <summary>
    /// Null when nothing waits for a restart; otherwise says how many removed items finish moving
    /// to Quarantine at the next restart.
    /// </summary>
    public static string? PendingRebootNote(UninstallReport report)
    {
        int count = report.PendingReboot.Length;
        return count == 0
            ? null
            : $"{count} item{(count == 1 ? " was" : "s were")} in use and will finish moving to Quarantine when Windows restarts.";
    }

    /// <summary>
    /// Names the file and the programs holding it, then the next step, which depends on whether
    /// ZalsaNia was allowed to close those programs itself.
    /// </summary>
    private static string LockDetail(string? failureReason, IReadOnlyList<LockingProcess> lockers, bool autoCloseLockedPrograms)
    {
        string path = ExtractLockedPath(failureReason) ?? "A file";
        // One program can hold a file through several processes, so each name is listed once.
        string[] names = lockers.Select(l => l.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        string held = names.Length == 0
            ? path + " is held open by a program that could not be identified."
            : path + " is held open by " + string.Join(", ", names) + ".";
        string next = autoCloseLockedPrograms
            ? "ZalsaNia could not close " + (names.Length == 1 ? "it" : "them") +
              " automatically. Close " + (names.Length == 1 ? "it" : "them") + " yourself, then try again."
            : "Close " + (names.Length == 1 ? "it" : "them") + ", then try again — or turn on closing locked " +
              "programs automatically in Settings.";
        return held + " " + next;
    }
}
