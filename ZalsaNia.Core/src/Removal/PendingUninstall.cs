/*
 * Pairs an application with the time it was recorded as pending.
 */
namespace ZalsaNia.Core.Removal;

public sealed record PendingUninstall(InstalledApplication Application, DateTimeOffset RecordedAt);
