namespace ZalsaNia.Core.Appx;

/// <summary>
/// Enumerates the AppX/MSIX packages installed for the current user. The OS inventory call lives in the
/// desktop adapter, so Core stays free of any Windows API. An inventory that cannot be read yields an empty list.
/// </summary>
public interface IAppxInventory
{
    /// <summary>
    /// An empty list can mean an unreadable inventory as well as no packages.
    /// </summary>
    IReadOnlyList<AppxPackage> List();
}
