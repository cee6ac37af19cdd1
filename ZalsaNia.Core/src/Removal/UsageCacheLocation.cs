/*
 * Registry hive and key to search, a Rot13 flag, an optional marker and a match mode.
 */
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Removal;

public sealed record UsageCacheLocation(
    RegistryHive Hive,
    string KeyPath,
    bool Rot13Encoded,
    string? AppPathMarker = null,
    UsageCacheMatch Match = UsageCacheMatch.ReferencedPath);
