namespace ZalsaNia.App.ViewModels;

/// <summary>Which kind of history the Privacy page is showing.</summary>
public enum PrivacyTab
{
    /// <summary>Browsing history.</summary>
    BrowserHistory,
    /// <summary>Windows history: Explorer's recent lists plus Office's recently opened files.</summary>
    WindowsHistory,
}
