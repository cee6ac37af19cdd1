/*
 * Splits Windows apps into built-in Windows apps and third-party apps.
 */
namespace ZalsaNia.App.ViewModels;

public enum WindowsAppSegment { Windows, ThirdParty }
