namespace ZalsaNia.Core;

/// <summary>
/// One file or folder seen on disk. A record, so equal entries collapse under Distinct; folders carry size 0.
/// </summary>
public sealed record FileSystemEntry(string FullPath, bool IsDirectory, long SizeBytes);
