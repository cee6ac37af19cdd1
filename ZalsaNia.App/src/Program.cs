/*
 * Declares the dark/light theme enum, a theme-toggling service contract, and the launch modes.
 */
using ZalsaNia.App.Config;

namespace ZalsaNia.App;

public enum AppTheme { Dark, Light }

public interface IThemeService
{
    AppTheme Current { get; }
    AppTheme Toggle();
}

public enum AppLaunchMode
{
    Normal,
    Tray,
    Resume
}
