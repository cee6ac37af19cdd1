namespace ZalsaNia.Core;

/// <summary>A stored snapshot as listed, with its counts instead of its contents.</summary>
public sealed record SnapshotInfo(long Id, string Label, DateTimeOffset TakenAt, int RegistryEntryCount, int FileSystemEntryCount);
