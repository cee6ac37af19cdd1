/*
 * Checks config signatures with one imported public key. The constructor imports PEM text, such as
 * the text LoadEmbeddedPublicKey reads from an assembly resource. If the key is absent, malformed
 * or fails to import, no key is kept, and Verify then answers false on every call instead of
 * throwing.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace ZalsaNia.App.Config;

/// <summary>
/// RSA-SHA256 (PKCS#1 v1.5) verification against the embedded public key.
/// </summary>
public sealed class RsaConfigVerifier : IConfigVerifier
{
    private readonly RSA? _rsa;

    public RsaConfigVerifier(string publicKeyPem)
    {
        // A null key, or text without the public-key PEM header, skips the import entirely, so
        // _rsa stays null.
        if (publicKeyPem is not null && publicKeyPem.Contains("BEGIN PUBLIC KEY", StringComparison.Ordinal))
        {
            try
            {
                RSA rsa = RSA.Create();
                rsa.ImportFromPem(publicKeyPem.AsSpan());
                _rsa = rsa;
            }
            catch (Exception ex) when (ex is ArgumentException or CryptographicException)
            {
                // Only ArgumentException and CryptographicException are absorbed here; any other
                // import failure still propagates out of the constructor.
                _rsa = null;
            }
        }
    }

    public bool Verify(byte[] payload, byte[] signature)
    {
        if (_rsa is null)
        {
            return false;
        }

        try
        {
            return _rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public static string LoadEmbeddedPublicKey()
    {
        try
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // Matches by suffix, ignoring case, because manifest resource names carry a namespace
            // prefix; the first match wins.
            string? name = Array.Find(asm.GetManifestResourceNames(), n => n.EndsWith("config-public-key.pem", StringComparison.OrdinalIgnoreCase));
            if (name is null)
            {
                return string.Empty;
            }

            using Stream? stream = asm.GetManifestResourceStream(name);
            if (stream is null)
            {
                return string.Empty;
            }

            using StreamReader reader = new(stream);
            return reader.ReadToEnd();
        }
        catch
        {
            return string.Empty;
        }
    }
}
