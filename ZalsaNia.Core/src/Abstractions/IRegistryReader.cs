/*
 * Lets callers list the registry entries under a key path in a given hive.
 */
namespace ZalsaNia.Core.Abstractions;

/// <summary>Read-only registry surface.</summary>
public interface IRegistryReader
{
    IEnumerable<RegistryEntry> Enumerate(RegistryHive hive, string keyPath);
}
