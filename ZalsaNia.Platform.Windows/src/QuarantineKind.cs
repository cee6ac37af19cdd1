/*
 * Three kinds of quarantined item: file, directory or registry value.
 */
namespace ZalsaNia.Platform.Windows;

internal enum QuarantineKind
{
    File,
    Directory,
    RegistryValue,
}
