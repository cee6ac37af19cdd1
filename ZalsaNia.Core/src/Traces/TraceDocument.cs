/*
 * Serialized trace shape: format version, label and footprint snapshot.
 */
namespace ZalsaNia.Core.Traces;

public sealed record TraceDocument(
    string FormatVersion,
    string Label,
    SystemSnapshot Footprint);
