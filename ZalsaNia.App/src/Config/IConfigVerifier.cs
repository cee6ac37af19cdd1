/*
 * Checks a signature against payload bytes and reports the result as a bool.
 */
namespace ZalsaNia.App.Config;

public interface IConfigVerifier
{
    bool Verify(byte[] payload, byte[] signature);
}
