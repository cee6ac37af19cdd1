namespace ZalsaNia.Core.Autoruns;

/// <summary>
/// Flips a Windows service's start type. Disabling writes <c>Start = Disabled</c> to the SCM database without stopping the
/// service, so it takes effect on next boot. Enabling restores <c>Start = Auto</c>.
/// </summary>
public interface IServiceAutostartController
{
    /// <summary>
    /// Disabling leaves the service running until the next boot.
    /// </summary>
    void SetEnabled(string serviceName, bool enabled);
}
