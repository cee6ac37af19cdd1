namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Asks before the recycle bin gets tipped out. There is no undo on that one.
/// </summary>
public interface IRecycleBinDialogs
{
    /// <summary>True → go on.</summary>
    Task<bool> ConfirmEmptyAsync(long bytes);

    /// <summary>Says that Windows did not empty the bin.</summary>
    void ShowEmptyFailed();
}
