namespace ZalsaNia.Core.Autoruns;

/// <summary>
/// Sets the per-user "Startup settings" approval Task Manager reads — the <c>StartupApproved</c> registry value for a
/// startup entry — so Task Manager shows the real Disabled/Enabled state.
/// </summary>
public interface IStartupApprovalController
{
    /// <summary>Sets whether the per-user startup entry runs.</summary>
    void SetEnabled(StartupApprovalRef approval, bool enabled);
}
