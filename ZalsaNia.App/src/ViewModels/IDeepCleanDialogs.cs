using ZalsaNia.Core;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Confirmations for a deep clean, asked before anything is removed.
/// </summary>
public interface IDeepCleanDialogs
{
    /// <summary>true → run; false → cancelled.</summary>
    Task<bool> ConfirmReviewAsync(IReadOnlyList<RemovalAction> actions);

    /// <summary>Auto-clean preselected items that are below the hold hours. Returns true → proceed.</summary>
    Task<bool> ConfirmAutoCleanAsync(int count, long bytes);

    /// <summary>
    /// Shows the report once the run has finished.
    /// </summary>
    void ShowResult(UninstallReport report);
}
