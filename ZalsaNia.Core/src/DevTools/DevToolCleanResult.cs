namespace ZalsaNia.Core.DevTools;

/// <summary>The outcome of a clean: how many caches were recycled, and the
/// aggregate bytes that returned to the free-space number.</summary>
public sealed record DevToolCleanResult(int Count, long ReclaimedBytes);
