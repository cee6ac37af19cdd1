/*
 * Fetches an AppConfig asynchronously and cancellably; the result may be null.
 */
namespace ZalsaNia.App.Config;

public interface IRemoteConfigSource
{
    Task<AppConfig?> FetchAsync(CancellationToken ct = default);
}
