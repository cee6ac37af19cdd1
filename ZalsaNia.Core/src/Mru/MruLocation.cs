using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Mru;

/// <summary>
/// One registry location the MRU cleaner knows to look at: which hive and key, what
/// category of recent-list it belongs to (and therefore which explanation applies), and
/// whether matching means the exact key or anything nested beneath it.
/// </summary>
public sealed record MruLocation(
    RegistryHive Hive,
    string       KeyPath,
    string       Category,
    MruScope     Scope);
