using System;
using Microsoft.Win32;
using ZalsaNia.Core;
using ZalsaNia.Core.Autoruns;
using RegistryHive = ZalsaNia.Core.RegistryHive;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// Toggles the Task-Manager-style enabled/disabled flag recorded in StartupApproved values.
/// Only the flag byte (data[0]) is changed; the app entry / scheduled task / service itself is untouched.
/// </summary>
public sealed class WindowsStartupApprovalController : IStartupApprovalController
{
    /// <summary>
    /// CreateSubKey creates the key path if absent, so disabling an entry with no prior
    /// StartupApproved key still works.
    /// </summary>
    public void SetEnabled(StartupApprovalRef approval, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(approval);

        var root = approval.Hive switch
        {
            RegistryHive.CurrentUser => Registry.CurrentUser,
            RegistryHive.LocalMachine => Registry.LocalMachine,
            _ => throw new ArgumentOutOfRangeException(nameof(approval), approval.Hive, "Unsupported StartupApproved hive.")
        };

        using var key = root.CreateSubKey(approval.KeyPath, writable: true)
            ?? throw new InvalidOperationException($"Could not open '{approval.KeyPath}'.");

        key.SetValue(approval.ValueName, BuildPayload(enabled), RegistryValueKind.Binary);
    }

    // Enabled  -> 02 00 ... 00            (12-byte payload)
    // Disabled -> 03 00 ... + FILETIME    (12-byte payload)
    private static byte[] BuildPayload(bool enabled)
    {
        var data = new byte[12];
        // Only the first byte is the flag; 0x02 means enabled and 0x03 disabled.
        data[0] = (byte)(enabled ? 0x02 : 0x03);
        if (!enabled)
        {
            // FILETIME of the moment of disabling, as 8 little-endian bytes at offsets 4..11,
            // filling the 12-byte buffer exactly; enabled payloads keep those bytes zero.
            BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
        }

        return data;
    }
}
