using ZalsaNia.Core.Updates;

namespace ZalsaNia.App.ViewModels;

public interface IUpdateInstaller
{
    /// <summary>Downloads the official installer and launches it. The caller exits afterwards.</summary>
    Task DownloadAndLaunchAsync(ReleaseInfo release, CancellationToken ct = default);
}
