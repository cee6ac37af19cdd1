/*
 * Records one quarantined item: its token, description, time and restored state.
 */
namespace ZalsaNia.Core;

public sealed record QuarantineEntry(QuarantineToken Token, string Description, DateTimeOffset QuarantinedAt, bool Restored);
