namespace ZalsaNia.Core.Abstractions;

/// <summary>
/// Surface for running an application's own uninstaller. The single destructive change goes through the uninstaller
/// the vendor itself shipped, executed exactly as the Settings stack would.
/// </summary>
public interface INativeUninstaller
{
    /// <summary>
    /// preferQuiet asks for an unattended run. removalConfirmed lets the caller check whether the
    /// app is actually gone.
    /// </summary>
    Task<NativeUninstallResult> RunAsync(InstalledApplication application, bool preferQuiet = true, Func<bool>? removalConfirmed = null, CancellationToken ct = default);
}
