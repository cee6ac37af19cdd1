namespace ZalsaNia.App.ViewModels;

/// <summary>
/// How closely a new install is scanned right after it lands.
/// </summary>
public enum ScanDepth
{
    /// <summary>Touched files and folders only — fast, and fine for most installers.</summary>
    Standard,

    /// <summary>Also promotes recently written sub-folders, for bundlers that stage their payload there.</summary>
    Deep
}
