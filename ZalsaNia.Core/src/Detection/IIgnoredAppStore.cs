namespace ZalsaNia.Core.Detection;

/// <summary>
/// Surface over the user's dismissed-app list.
///
/// A dismissed app stays installed on disk and remains fully uninstallable; it is only hidden from the
/// Applications page and the focused <c>applications</c> pass.
/// </summary>
public interface IIgnoredAppStore
{
    /// <summary>Ids of every dismissed app. Empty when the backing store is absent — dismissal is purely additive.</summary>
    Task<IReadOnlySet<string>> GetIgnoredIdsAsync(CancellationToken ct = default);

    /// <summary>Dismisses <paramref name="appId"/>. Idempotent — dismissing an already-dismissed app is not an error.</summary>
    Task IgnoreAsync(string appId, CancellationToken ct = default);
}
