namespace ZalsaNia.App;

/// <summary>
/// The notification-area icon of tray mode and of a window closed into the tray (MinimizeToTray):
/// Open brings the shell window back, Exit ends the program. WPF has no tray icon, so this is
/// WinForms' NotifyIcon, which runs on WPF's message loop.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly System.Windows.Forms.NotifyIcon _icon;

    public TrayIcon(Action open, Action exit)
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open ZalsaNia", null, (_, _) => open());
        menu.Items.Add("Exit", null, (_, _) => exit());
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = ProgramIcon(),
            Text = "ZalsaNia",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => open();
    }

    /// <summary>The executable's own icon, or Windows' generic program icon when it has none.</summary>
    private static System.Drawing.Icon ProgramIcon() =>
        (Environment.ProcessPath is { } exe ? System.Drawing.Icon.ExtractAssociatedIcon(exe) : null)
        ?? System.Drawing.SystemIcons.Application;

    public void Dispose()
    {
        // Hidden first, or the icon lingers in the notification area until the mouse passes over it.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
