/*
 * Locates a registry key by hive and path, with optional value name and data.
 */
namespace ZalsaNia.Core;

public sealed record RegistryEntry(RegistryHive Hive, string KeyPath, string? ValueName, string? Data);
