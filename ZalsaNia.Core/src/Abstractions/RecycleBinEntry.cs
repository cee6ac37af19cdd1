namespace ZalsaNia.Core.Abstractions;

/// <summary>
/// One item sitting in the Windows Recycle Bin, enough to both display it and ask for it back.
/// <see cref="OriginalLocation"/> is recorded by the bin itself, so restoring never guesses — it
/// puts the item back exactly where the system says it came from.
/// </summary>
public sealed record RecycleBinEntry(
    string Id,
    string OriginalLocation,
    bool IsDirectory,
    DateTimeOffset? DeletedAt,
    long SizeBytes);
