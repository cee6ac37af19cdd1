using ZalsaNia.Core;
using ZalsaNia.Core.Removal;

namespace ZalsaNia.App.ViewModels;

public interface IUninstallDialogs
{
    /// <summary>
    /// The single, forced and batch paths each have their own confirm and result dialogs.
    /// </summary>
    Task<bool> ConfirmAsync(InstalledApplication application);
    Task<bool> ConfirmForceAsync(InstalledApplication application);
    /// <summary>
    /// The quarantine report is null when nothing went to quarantine.
    /// </summary>
    void ShowForceResult(InstalledApplication application, UninstallReport? quarantineReport);

    /// <summary>
    /// Returns only the leftover actions the user approved, which may be none; null when the review
    /// is cancelled.
    /// </summary>
    Task<IReadOnlyList<RemovalAction>?> ReviewLeftoversAsync(RemovalPlan leftovers);

    /// <summary>
    /// A second confirmation listing the approved actions before they run.
    /// </summary>
    Task<bool> ConfirmRemovalBreakdownAsync(IReadOnlyList<RemovalAction> approved);

    /// <summary>
    /// The quarantine report is null when nothing went to quarantine.
    /// </summary>
    void ShowResult(UninstallFlowResult result, UninstallReport? quarantineReport);

    Task<bool> ConfirmBatchAsync(IReadOnlyList<InstalledApplication> applications);

    void ShowBatchResult(BatchUninstallResult result);

    Task<bool> ConfirmForceBatchAsync(IReadOnlyList<InstalledApplication> applications);

    void ShowForceBatchResult(BatchForcedUninstallResult result);

    /// <summary>
    /// Shown when a trace arrives but nothing in the list belongs to the file the
    /// user clicked.
    /// </summary>
    void ShowHuntNoMatch(string executablePath);
}
