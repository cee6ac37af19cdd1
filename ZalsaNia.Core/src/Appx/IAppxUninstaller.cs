namespace ZalsaNia.Core.Appx;

/// <summary>
/// Runs the native per-user AppX removal call. The async boundary keeps a package managed operation from ever
/// running on the detection thread.
/// </summary>
public interface IAppxUninstaller
{
    /// <summary>
    /// This takes the package full name, not the family name.
    /// </summary>
    Task<AppxRemovalResult> RemoveAsync(string fullName, CancellationToken ct = default);
}
