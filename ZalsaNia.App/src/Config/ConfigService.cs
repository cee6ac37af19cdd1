namespace ZalsaNia.App.Config;

/// <summary>
/// Resolves the active <see cref="AppConfig"/> and exposes it as an atomic snapshot
/// (<see cref="Current"/>). Resolution at startup is synchronous and never touches
/// the network: cache when applicable, otherwise the embedded baked-in default.
/// <see cref="RefreshAsync"/> runs the newer-wins resolution against the remote
/// source and publishes a new snapshot via <see cref="Changed"/>.
/// </summary>
public sealed class ConfigService : IConfigService
{
    private readonly IConfigStore _cache;
    private readonly IRemoteConfigSource _remote;
    private readonly Version _appVersion;
    private readonly object _gate = new();

    public ConfigService(AppConfig baked, IConfigStore cache, IRemoteConfigSource remote, Version appVersion)
    {
        ArgumentNullException.ThrowIfNull(baked);
        _cache = cache;
        _remote = remote;
        _appVersion = appVersion;

        AppConfig? cached = cache.Read();
        // The cache wins only when it is applicable to this app version and strictly newer; if
        // revisions are equal, the embedded default is used.
        Current = cached is not null && IsApplicable(cached) && cached.Revision > baked.Revision
            ? cached
            : baked;
    }

    public AppConfig Current { get; private set; }

    public event EventHandler? Changed;

    /// <summary>
    /// Attempts a remote fetch; on any failure (network, bad signature, unapplicable
    /// config) the current snapshot stands. On success the new snapshot is cached to disk
    /// and broadcast.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        AppConfig? fetched;
        try
        {
            fetched = await _remote.FetchAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Any exception, including cancellation, is swallowed, so a refresh never changes or
            // breaks the current snapshot.
            return; // remote sources should not throw; guard against loose implementations
        }
        // This first check runs outside the lock, so stale or equal revisions are rejected
        // cheaply.
        if (fetched is null || !IsApplicable(fetched) || fetched.Revision <= Current.Revision)
            return;

        lock (_gate)
        {
            // The check is repeated under the lock because a concurrent refresh may have published
            // a newer revision since the first check.
            if (fetched.Revision <= Current.Revision)
                return;
            Current = fetched;
            // The cache is written under the lock, so an older revision never overwrites a newer one.
            _cache.Write(fetched);
        }

        // The event is raised outside the lock, so handlers read Current without holding the gate.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A missing minimum version applies to every version; a minimum that does not parse never
    /// applies.
    /// </summary>
    private bool IsApplicable(AppConfig config)
        => string.IsNullOrWhiteSpace(config.MinAppVersion)
           || (Version.TryParse(config.MinAppVersion, out Version? min) && _appVersion >= min);
}
