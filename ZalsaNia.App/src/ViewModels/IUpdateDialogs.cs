/*
 * Prompts to install a newer version, and reports up-to-date, check-failure or download-failure
 * outcomes.
 */
namespace ZalsaNia.App.ViewModels;

public interface IUpdateDialogs
{
    /// <summary>true → launch update</summary>
    Task<bool> ConfirmUpdateAsync(Version version);
    void ShowUpToDate();
    void ShowCheckFailed();
    void ShowDownloadFailed();
}
