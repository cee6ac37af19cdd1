using ZalsaNia.Core;

namespace ZalsaNia.App.ViewModels;

public interface ITracedProgramDialogs
{
    /// <summary>Shows the consequences; true → run, false → cancelled.</summary>
    Task<bool> ConfirmRemoveAsync(IReadOnlyList<RemovalAction> actions);

    /// <summary>
    /// Shows the report once the removal has finished.
    /// </summary>
    void ShowResult(UninstallReport report);
}
