/*
 * Exposes the current AppConfig, a Changed event and a cancellable refresh.
 */
namespace ZalsaNia.App.Config;

public interface IConfigService
{
    AppConfig Current { get; }
    event EventHandler? Changed;
    Task RefreshAsync(CancellationToken ct = default);
}
