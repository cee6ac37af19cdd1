namespace ZalsaNia.Core;

/// <summary>A process holding a lock on a path. Name may be blank when Windows does not give one.</summary>
public sealed record LockingProcess(int ProcessId, string Name, LockingProcessKind Kind);
