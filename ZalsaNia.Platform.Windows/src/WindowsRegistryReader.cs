using System.Globalization;
using System.Security;
using Microsoft.Win32;
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;
using RegistryHive = ZalsaNia.Core.RegistryHive;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// Reads the registry's 64-bit view (32-bit branches are asked for through their WOW6432Node paths).
/// <see cref="Enumerate"/> yields every value of the key and of every key below it, each with its own
/// key path in the caller's relative form; the default value has a null name. Data is text the way the
/// scanners compare it: strings unexpanded, numbers as unsigned decimals, multi-strings joined with
/// ", ", binary data as hex. A key that is missing or cannot be read yields nothing.
/// </summary>
public sealed class WindowsRegistryReader : IRegistryReader
{
    public IEnumerable<RegistryEntry> Enumerate(RegistryHive hive, string keyPath)
    {
        ArgumentNullException.ThrowIfNull(keyPath);

        // Each key is opened, read and closed before its values are handed out, so no handle stays
        // open while the caller works through the sequence.
        var pending = new Stack<string>();
        pending.Push(keyPath);
        while (pending.Count > 0)
        {
            var path = pending.Pop();
            var (values, subKeys) = ReadKey(hive, path);
            foreach (var (name, data) in values)
                yield return new RegistryEntry(hive, path, name.Length == 0 ? null : name, data);

            foreach (var subKey in subKeys)
                pending.Push(path + @"\" + subKey);
        }
    }

    private static (List<(string Name, string? Data)> Values, string[] SubKeys) ReadKey(RegistryHive hive, string path)
    {
        var values = new List<(string, string?)>();
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHiveMapping.ToWin32(hive), RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(path, writable: false);
            if (key is null)
                return (values, []);

            foreach (var name in key.GetValueNames())
                values.Add((name, Format(key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames))));
            return (values, key.GetSubKeyNames());
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // An unreadable key is skipped with everything below it; what was read of it is kept.
            return (values, []);
        }
    }

    private static string? Format(object? value) => value switch
    {
        null => null,
        string text => text,
        string[] lines => string.Join(", ", lines),
        int number => unchecked((uint)number).ToString(CultureInfo.InvariantCulture),
        long number => unchecked((ulong)number).ToString(CultureInfo.InvariantCulture),
        byte[] bytes => Convert.ToHexString(bytes),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };
}
