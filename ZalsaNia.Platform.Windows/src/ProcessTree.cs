using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// A launched uninstaller and every process it starts, held together in a Windows job object so the
/// family can be counted after the launched process exits (Inno and NSIS uninstallers copy themselves
/// to %TEMP%, relaunch from there and exit at once).
///
/// <para>The job has no kill-on-close limit: disposing only releases the handles, and the processes
/// keep running.</para>
/// </summary>
internal sealed class ProcessTree : IDisposable
{
    private const uint CreateSuspended = 0x00000004;
    private const int JobObjectBasicAccountingInformation = 1;
    private const uint WaitObject0 = 0;
    private const int ErrorElevationRequired = 740;

    private nint _job;
    private nint _process;
    // Set for an uninstaller the shell started elevated; it owns the process handle.
    private Process? _elevated;

    private ProcessTree(nint job, nint process)
    {
        _job = job;
        _process = process;
    }

    /// <summary>
    /// Starts the executable directly (no shell) with the arguments verbatim. The process is created
    /// suspended and joins the job before it runs, so none of its children can escape the count.
    /// </summary>
    /// <exception cref="Win32Exception">The process could not be started.</exception>
    public static ProcessTree Start(string executable, string? arguments)
    {
        // With no application name, CreateProcess resolves a bare name such as MsiExec.exe through
        // the system folders and PATH, as starting it by name would.
        var commandLine = ($"\"{executable}\"" + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments) + "\0").ToCharArray();
        var startup = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>() };

        var job = CreateJobObjectW(0, null);
        if (job == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());

        if (!CreateProcessW(null, commandLine, 0, 0, false, CreateSuspended, 0, null, ref startup, out var info))
        {
            var error = Marshal.GetLastWin32Error();
            CloseHandle(job);
            if (error == ErrorElevationRequired)
                return StartElevated(executable, arguments);
            throw new Win32Exception(error);
        }

        // Should joining fail, AnyRunning still follows the root through its own handle.
        AssignProcessToJobObject(job, info.hProcess);
        ResumeThread(info.hThread);
        CloseHandle(info.hThread);
        return new ProcessTree(job, info.hProcess);
    }

    /// <summary>
    /// An uninstaller that asks for administrator rights can only be started through the shell, with the
    /// elevation prompt; it runs outside the job, so only the launched process itself is followed.
    /// Declining the prompt throws as any failed start does.
    /// </summary>
    private static ProcessTree StartElevated(string executable, string? arguments)
    {
        var process = Process.Start(new ProcessStartInfo(executable, arguments ?? string.Empty)
        {
            UseShellExecute = true,
            Verb = "runas",
        }) ?? throw new Win32Exception(ErrorElevationRequired);
        return new ProcessTree(0, process.Handle) { _elevated = process };
    }

    /// <summary>True while the launched process or any process of its family still runs.</summary>
    public bool AnyRunning => !RootExited || ActiveProcesses() > 0;

    public bool RootExited => WaitForSingleObject(_process, 0) == WaitObject0;

    /// <summary>The launched process's exit code once it has exited; null while it runs.</summary>
    public int? RootExitCode =>
        RootExited && GetExitCodeProcess(_process, out var code) ? unchecked((int)code) : null;

    public void Dispose()
    {
        if (_elevated is not null)
            _elevated.Dispose();
        else if (_process != 0)
            CloseHandle(_process);
        if (_job != 0)
            CloseHandle(_job);
        _process = 0;
        _job = 0;
    }

    // A null job handle would make Windows report the job this process itself may run in.
    private uint ActiveProcesses() =>
        _job != 0 && QueryInformationJobObject(_job, JobObjectBasicAccountingInformation, out var accounting,
            (uint)Marshal.SizeOf<JOBOBJECT_BASIC_ACCOUNTING_INFORMATION>(), 0)
            ? accounting.ActiveProcesses
            : 0;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public nint lpReserved;
        public nint lpDesktop;
        public nint lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct JOBOBJECT_BASIC_ACCOUNTING_INFORMATION
    {
        public long TotalUserTime;
        public long TotalKernelTime;
        public long ThisPeriodTotalUserTime;
        public long ThisPeriodTotalKernelTime;
        public uint TotalPageFaultCount;
        public uint TotalProcesses;
        public uint ActiveProcesses;
        public uint TotalTerminatedProcesses;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateJobObjectW(nint lpJobAttributes, string? lpName);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateProcessW(string? lpApplicationName, char[] lpCommandLine, nint lpProcessAttributes,
        nint lpThreadAttributes, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandles, uint dwCreationFlags,
        nint lpEnvironment, string? lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AssignProcessToJobObject(nint hJob, nint hProcess);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint ResumeThread(nint hThread);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryInformationJobObject(nint hJob, int jobObjectInformationClass,
        out JOBOBJECT_BASIC_ACCOUNTING_INFORMATION lpJobObjectInformation, uint cbJobObjectInformationLength, nint lpReturnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetExitCodeProcess(nint hProcess, out uint lpExitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(nint hObject);
}
