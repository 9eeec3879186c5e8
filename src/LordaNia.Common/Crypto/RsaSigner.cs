using System.Security.Cryptography;

namespace LordaNia.Common.Crypto;

/// <summary>
/// RS256 (RSA-PKCS#1 v1.5 + SHA-256) signer used by the client JWT builder. The
/// server's verifying key is the matching public key, so the JWT the client builds
/// must validate against a SPKI public key derived from this same RSA instance.
/// </summary>
public sealed class RsaSigner : IRsaSigner
{
    /// <summary>
    /// Signs an arbitrary message with the supplied RSA private key using
    /// RSA-PKCS#1 v1.5 and SHA-256 (RS256). Throws CryptographyException if the
    /// RSA provider rejects the signing call.
    /// </summary>
    public byte[] SignRs256(ReadOnlySpan<byte> data, RSA privateKey)
    {
        // Only a null key is rejected before the provider call; empty data is still signed.
        ArgumentNullException.ThrowIfNull(privateKey);

        try
        {
            // The JWT signing input (header.payload) is at most a few KiB, so it is
            // materialized once into a byte[].
            return privateKey.SignData(
                data.ToArray(),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException ex)
        {
            // Only provider failures are wrapped; the ArgumentNullException above propagates
            // unchanged.
            throw new CryptographyException("RS256 signing of the JWT failed.", ex);
        }
    }
}
