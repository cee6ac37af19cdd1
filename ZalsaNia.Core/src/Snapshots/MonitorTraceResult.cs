/*
 * Reports a stored trace's id, label and added-entry counts, plus their total.
 */
namespace ZalsaNia.Core.Snapshots;

public sealed record MonitorTraceResult(
    long TraceId,
    string Label,
    int RegistryChangeCount,
    int FileSystemChangeCount)
{
    public int TotalChanges => RegistryChangeCount + FileSystemChangeCount;
}
