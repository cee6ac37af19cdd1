/*
 * Names the tabs of the programs list: all, Windows apps and extensions.
 */
namespace ZalsaNia.App.ViewModels;

public enum ProgramsTab { All, WindowsApps, Extensions }
