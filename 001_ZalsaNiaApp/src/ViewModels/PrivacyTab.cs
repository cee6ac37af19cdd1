namespace ZalsaNia.App.ViewModels;

/// <summary>
/// The tabs of the privacy screen.
/// </summary>
public enum PrivacyTab { BrowserHistory, WindowsHistory }
