using ZalsaNia.Core.Mru;

namespace ZalsaNia.App.ViewModels;

public interface IMruDialogs
{
    /// <summary>True → go on with wiping the selected lists.</summary>
    Task<bool> ConfirmCleanAsync(int lists, int entries);

    /// <summary>
    /// Reports how the wipe of the selected lists went.
    /// </summary>
    void ShowCleanResult(MruCleanResult result);
}
