using Microsoft.Win32;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// Arranges the resume launch through the current user's RunOnce key: at the next logon Windows starts
/// this program's own executable with <c>--resume</c> once and removes the value.
/// </summary>
public sealed class WindowsResumeScheduler : IResumeScheduler
{
    private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string ValueName = "ZalsaNiaResume";

    public void ScheduleResumeOnNextLogon()
    {
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("The program's own executable path is unknown.");
        using var key = Registry.CurrentUser.CreateSubKey(RunOnceKey, writable: true);
        // Writing the same value again replaces it, so scheduling twice still resumes once.
        key.SetValue(ValueName, $"\"{executable}\" --resume", RegistryValueKind.String);
    }
}
