/*
 * Asks for an executable path, either directly or through a shortcut; the result is null when no
 * path is given.
 */
namespace ZalsaNia.App.ViewModels;

public interface IHunterTargeter
{
    Task<string?> CaptureExecutablePathAsync();
    Task<string?> CaptureExecutableFromShortcutAsync();
}
