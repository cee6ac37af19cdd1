using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.App;

/// <summary>
/// Hunter mode's two ways of naming a program: clicking one of its windows, or picking one of its
/// shortcuts. Either way the answer is the executable's full path, or null when the user backs
/// out or the pick leads nowhere.
/// </summary>
public sealed class HunterTargeter : IHunterTargeter
{
    private const uint GaRoot = 2;
    private const uint ProcessQueryLimitedInformation = 0x1000;

    private readonly IShortcutResolver _shortcuts;

    public HunterTargeter(IShortcutResolver shortcuts) => _shortcuts = shortcuts;

    /// <summary>
    /// Lays a faintly tinted crosshair layer over every screen and takes the next click's point.
    /// The app's own window is minimized meanwhile so the target can be reached; Esc cancels.
    /// </summary>
    public Task<string?> CaptureExecutablePathAsync()
    {
        var done = new TaskCompletionSource<string?>();
        var main = Application.Current?.MainWindow;
        WindowState? restoreState = main is { IsVisible: true } ? main.WindowState : null;
        if (restoreState is not null)
        {
            main!.WindowState = WindowState.Minimized;
        }

        var overlay = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ResizeMode = ResizeMode.NoResize,
            // Not fully transparent, or the clicks would fall through to the windows below.
            Background = new SolidColorBrush(Color.FromArgb(0x18, 0, 0, 0)),
            Topmost = true,
            ShowInTaskbar = false,
            Cursor = Cursors.Cross,
            Left = SystemParameters.VirtualScreenLeft,
            Top = SystemParameters.VirtualScreenTop,
            Width = SystemParameters.VirtualScreenWidth,
            Height = SystemParameters.VirtualScreenHeight,
            Content = new TextBlock
            {
                Text = "Click a window of the program to remove · Esc to cancel",
                Margin = new Thickness(0, 24, 0, 0),
                Padding = new Thickness(12, 6, 12, 6),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(0xC0, 0, 0, 0)),
            },
        };

        Point32? picked = null;
        overlay.MouseLeftButtonUp += (_, _) =>
        {
            if (GetCursorPos(out var point))
            {
                picked = point;
            }

            overlay.Close();
        };
        overlay.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                overlay.Close();
            }
        };
        overlay.Closed += (_, _) =>
        {
            // The layer is gone by now, so the point finds the window the user clicked on. The main
            // window is restored first, so a dialog the caller opens next is not owned by a minimized one.
            var executable = picked is { } point ? ExecutableAt(point) : null;
            if (restoreState is { } state)
            {
                main!.WindowState = state;
            }

            done.TrySetResult(executable);
        };
        overlay.Show();
        overlay.Activate();
        return done.Task;
    }

    /// <summary>The shortcut itself is picked (links are not followed by the dialog) and resolved here.</summary>
    public Task<string?> CaptureExecutableFromShortcutAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Pick a shortcut of the program to remove",
            Filter = "Shortcuts (*.lnk)|*.lnk",
            DereferenceLinks = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        };
        return Task.FromResult(dialog.ShowDialog() == true ? _shortcuts.ResolveTarget(dialog.FileName) : null);
    }

    /// <summary>
    /// The image path of the process owning the top-level window at the point; null for no
    /// window, for this app's own windows, and for processes that cannot be queried.
    /// </summary>
    private static string? ExecutableAt(Point32 point)
    {
        var window = WindowFromPoint(point);
        if (window == IntPtr.Zero)
        {
            return null;
        }

        GetWindowThreadProcessId(GetAncestor(window, GaRoot), out var processId);
        if (processId == 0 || processId == Environment.ProcessId)
        {
            return null;
        }

        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var buffer = new StringBuilder(1024);
            var size = buffer.Capacity;
            return QueryFullProcessImageName(process, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point32
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out Point32 point);

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(Point32 point);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr window, uint flags);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder buffer, ref int size);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);
}
