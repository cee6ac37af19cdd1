namespace ZalsaNia.Core;

/// <summary>How certain a finding is to belong to the application.</summary>
public enum Confidence
{
    /// <summary>
    /// The explicit values keep each member's number fixed even if members are reordered. Certainty
    /// decreases as the value rises.
    /// </summary>
    Exact = 0,
    High = 1,
    Low = 2,
    Shared = 3,
}

/// <summary>What kind of process holds a lock on a path.</summary>
public enum LockingProcessKind
{
    /// <summary>
    /// Explicit values pin each member's number independent of declaration order.
    /// </summary>
    Application = 0,
    Service = 1,
    Explorer = 2,
    Critical = 3,
}

/// <summary>How a run of an application's own uninstaller ended.</summary>
public enum NativeUninstallOutcome
{
    /// <summary>
    /// Explicit values pin each member's number. Only Completed means the uninstaller ran to its
    /// end without asking for a restart.
    /// </summary>
    Completed = 0,
    RebootRequired = 1,
    NoUninstaller = 2,
    TimedOut = 3,
    LaunchFailed = 4,
    Cancelled = 5,
}

/// <summary>The registry hive a key lives in.</summary>
public enum RegistryHive
{
    /// <summary>
    /// Explicit values pin each member's number independent of declaration order.
    /// </summary>
    ClassesRoot = 0,
    CurrentUser = 1,
    LocalMachine = 2,
    Users = 3,
    CurrentConfig = 4,
}

/// <summary>How an attempt to create a restore point ended.</summary>
public enum RestorePointOutcome
{
    /// <summary>
    /// Explicit values pin each member's number. Skipped and Unavailable are non-throwing outcomes
    /// rather than errors.
    /// </summary>
    Created = 0,
    Skipped = 1,
    Unavailable = 2,
    Failed = 3,
}
