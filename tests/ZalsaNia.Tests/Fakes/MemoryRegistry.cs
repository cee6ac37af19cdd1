using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Tests;

/// <summary>
/// Follows WindowsRegistryReader's contract: a key's values and those of every key below it, each
/// with its own relative key path, matched case-insensitively; nothing for a key that is not there.
/// </summary>
internal sealed class MemoryRegistry(params RegistryEntry[] entries) : IRegistryReader
{
    private readonly List<RegistryEntry> _values = [.. entries];

    public MemoryRegistry Set(RegistryHive hive, string keyPath, string? valueName, string? data)
    {
        // A null data stands for a value that is not set at all.
        if (data is not null)
            _values.Add(new RegistryEntry(hive, keyPath, valueName, data));
        return this;
    }

    /// <summary>Deletes a key with everything below it, as an uninstaller does.</summary>
    public void Remove(RegistryHive hive, string keyPath) =>
        _values.RemoveAll(v => v.Hive == hive && IsAtOrBelow(v.KeyPath, keyPath));

    public IEnumerable<RegistryEntry> Enumerate(RegistryHive hive, string keyPath) =>
        _values.Where(v => v.Hive == hive && IsAtOrBelow(v.KeyPath, keyPath));

    private static bool IsAtOrBelow(string path, string keyPath) =>
        path.Equals(keyPath, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(keyPath + @"\", StringComparison.OrdinalIgnoreCase);
}
