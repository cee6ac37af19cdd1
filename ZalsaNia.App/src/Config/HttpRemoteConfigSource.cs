using System.Net.Http;
using System.Text;

namespace ZalsaNia.App.Config;

/// <summary>
/// Fetches the signed config document. The config URL returns the config JSON; its
/// detached signature is the same URL plus <c>.sig</c> (suffix constant below).
/// Network, timeout, missing-signature, bad-signature and malformed-JSON failures
/// return <c>null</c> — callers keep the cached/baked config.
/// </summary>
public sealed class HttpRemoteConfigSource : IRemoteConfigSource
{
    /// <summary>Where the signed config is published: an .example host, like the telemetry endpoints.</summary>
    public const string DefaultConfigUrl = "https://config.example/api/config/app.json";

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);
    private const string SignatureSuffix = ".sig";

    private readonly HttpClient _http;
    private readonly string _configUrl;
    private readonly string _appVersion;
    private readonly IConfigVerifier _verifier;

    public HttpRemoteConfigSource(HttpClient http, string configUrl, string appVersion, IConfigVerifier verifier)
    {
        _http = http;
        _configUrl = configUrl;
        _appVersion = appVersion;
        _verifier = verifier;
    }

    /// <inheritdoc />
    public async Task<AppConfig?> FetchAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_configUrl) || _verifier is null)
            return null;
        try
        {
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels on the caller's token or after 8 seconds, and that limit
            // covers both downloads together.
            cts.CancelAfter(Timeout);

            byte[] payload = await _http.GetByteArrayAsync(_configUrl, cts.Token).ConfigureAwait(false);
            // The signature is fetched only after the payload succeeds; a failure of either one
            // returns null.
            byte[] signature = await _http.GetByteArrayAsync(_configUrl + SignatureSuffix, cts.Token).ConfigureAwait(false);
            // Verification runs on the raw bytes before any parsing, so an unverified document is
            // never deserialized.
            if (!_verifier.Verify(payload, signature))
                return null;

            // Parsing can still return null for a correctly signed document that has an unknown
            // schema or invalid JSON.
            return ConfigJson.TryParse(Encoding.UTF8.GetString(payload));
        }
        catch (Exception ex) when (ex is HttpRequestException
                                      or TaskCanceledException
                                      or OperationCanceledException
                                      or InvalidOperationException
                                      or UriFormatException)
        {
            return null;
        }
    }

    public string AppVersion => _appVersion;
}
