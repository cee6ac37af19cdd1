namespace ZalsaNia.Platform.Windows;

/// <summary>
/// Maps Core's hive to the Win32 hive. Written out member by member because the two enums number
/// their members differently (Core 0-4, Win32 0x80000000 and up), so a cast would open the wrong hive.
/// </summary>
internal static class RegistryHiveMapping
{
    public static Microsoft.Win32.RegistryHive ToWin32(ZalsaNia.Core.RegistryHive hive) => hive switch
    {
        ZalsaNia.Core.RegistryHive.ClassesRoot => Microsoft.Win32.RegistryHive.ClassesRoot,
        ZalsaNia.Core.RegistryHive.CurrentUser => Microsoft.Win32.RegistryHive.CurrentUser,
        ZalsaNia.Core.RegistryHive.LocalMachine => Microsoft.Win32.RegistryHive.LocalMachine,
        ZalsaNia.Core.RegistryHive.Users => Microsoft.Win32.RegistryHive.Users,
        ZalsaNia.Core.RegistryHive.CurrentConfig => Microsoft.Win32.RegistryHive.CurrentConfig,
        _ => throw new ArgumentOutOfRangeException(nameof(hive), hive, null),
    };
}
