/*
 * Checks how ConfigService picks its starting configuration between an embedded default and a
 * cached file. It also checks that a refresh adopts a remote document only when its detached RSA
 * signature verifies against the trusted public key. ConfigServer plays the remote host, serving
 * the document and its ".sig" file from memory.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using ZalsaNia.App.Config;

namespace ZalsaNia.Tests;

public class ConfigServiceTests : IDisposable
{
    private const string ConfigUrl = "https://config.test/app.json";
    private static readonly Version AppVersion = new(1, 2, 0);
    /// <summary>
    /// Revision 3 is the value a cached or remote config must exceed to be taken.
    /// </summary>
    private static readonly AppConfig Embedded = new() { Revision = 3 };

    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-config-").FullName;

    private string CachePath => Path.Combine(_dir, "config-cache.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Serves the config document and its detached signature, nothing else.</summary>
    private sealed class ConfigServer(byte[] payload, byte[] signature) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the document URL and the same URL with ".sig" appended are served; every other
            // request gets 404.
            byte[]? body = request.RequestUri!.AbsoluteUri switch
            {
                ConfigUrl => payload,
                ConfigUrl + ".sig" => signature,
                _ => null,
            };
            return Task.FromResult(body is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        }
    }

    /// <summary>
    /// The verifier receives only the public half of trustedKey, as SubjectPublicKeyInfo PEM. The
    /// version string passed on is "1.2.0".
    /// </summary>
    private ConfigService Start(RSA trustedKey, byte[] payload, byte[] signature) => new(
        Embedded,
        new JsonConfigStore(CachePath),
        new HttpRemoteConfigSource(new HttpClient(new ConfigServer(payload, signature)), ConfigUrl, AppVersion.ToString(),
            new RsaConfigVerifier(trustedKey.ExportSubjectPublicKeyInfoPem())),
        AppVersion);

    [Theory]
    [InlineData(null, null, false)]  // first start: nothing cached
    [InlineData(5L, null, true)]     // a newer cached config wins
    [InlineData(3L, null, false)]    // an equal revision keeps the embedded one
    [InlineData(5L, "2.0", false)]   // a cached config for a later app version does not apply
    public void Constructor_ChoosesBetweenTheCachedAndTheEmbeddedConfig(long? cachedRevision, string? minAppVersion, bool expectCached)
    {
        // The cached document turns HunterMode off, so a false HunterMode afterwards shows that
        // the cached config was chosen.
        if (cachedRevision is { } revision)
        {
            new JsonConfigStore(CachePath).Write(new AppConfig
            {
                Revision = revision,
                MinAppVersion = minAppVersion,
                Features = new ConfigFeatures { HunterMode = false },
            });
        }

        using RSA key = RSA.Create(2048);
        // With an empty payload and signature, the constructor alone decides; no refresh is run.
        ConfigService config = Start(key, [], []);

        Assert.Equal(expectCached, !config.Current.Features.HunterMode);
        Assert.Equal(expectCached ? cachedRevision : Embedded.Revision, config.Current.Revision);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RefreshAsync_TakesANewerRemoteConfigOnlyWithAValidSignature(bool signedByTrustedKey)
    {
        using RSA trusted = RSA.Create(2048);
        using RSA other = RSA.Create(2048);
        // Revision 7 exceeds the embedded 3, so only the signature decides whether the refresh
        // applies.
        byte[] payload = Encoding.UTF8.GetBytes("""{ "schemaVersion": 1, "revision": 7, "features": { "outsideUninstallWatcher": false } }""");
        // The payload is signed with SHA-256 and PKCS#1 v1.5 padding. In the false row the signing
        // key is not the one the verifier trusts.
        byte[] signature = (signedByTrustedKey ? trusted : other)
            .SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        ConfigService config = Start(trusted, payload, signature);
        int changes = 0;
        config.Changed += (_, _) => changes++;

        await config.RefreshAsync();

        if (signedByTrustedKey)
        {
            Assert.Equal(7, config.Current.Revision);
            Assert.False(config.Current.Features.OutsideUninstallWatcher);
            // A successful refresh raises Changed exactly once.
            Assert.Equal(1, changes);
            // Cached, so the next start begins from it.
            Assert.Equal(7, new JsonConfigStore(CachePath).Read()?.Revision);
        }
        else
        {
            // With a bad signature, the very same embedded instance stays current, no event fires
            // and nothing is written to the cache.
            Assert.Same(Embedded, config.Current);
            Assert.Equal(0, changes);
            Assert.Null(new JsonConfigStore(CachePath).Read());
        }
    }
}
