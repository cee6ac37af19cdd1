/*
 * Switches a Windows service between automatic and disabled start by rewriting its Start value
 * under the Services registry key, and refuses services whose current Start value marks them as
 * boot or system drivers.
 */
using System;
using Microsoft.Win32;
using ZalsaNia.Core.Autoruns;

namespace ZalsaNia.Platform.Windows;

public sealed class WindowsServiceAutostartController : IServiceAutostartController
{
    private const int StartBoot = 0;
    private const int StartSystem = 1;
    private const int StartAutomatic = 2;
    private const int StartDisabled = 4;

    public void SetEnabled(string serviceName, bool enabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);

        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}", writable: true)
            ?? throw new InvalidOperationException($"Service '{serviceName}' was not found.");

        // Never touch boot/system drivers
        if (key.GetValue("Start") is int start && start is StartBoot or StartSystem)
        {
            throw new InvalidOperationException($"Refusing to change the start type of boot/system service '{serviceName}'.");
        }

        // Enabling always writes 2, so a service that was manual (3) becomes automatic; a missing
        // or non-integer Start value skips the guard above.
        key.SetValue("Start", enabled ? StartAutomatic : StartDisabled, RegistryValueKind.DWord);
    }
}
