using System.Security.Cryptography;

namespace LordaNia.Common.Crypto;

/// <summary>
/// Produces fresh 2048-bit RSA key pairs and reconstitutes private keys from their
/// persisted PKCS#8 DER bytes.
/// </summary>
public sealed class RsaKeyPairFactory : IRsaKeyPairFactory
{
    private const int KeySizeBits = 2048;

    /// <summary>
    /// Generates a fresh 2048-bit RSA key pair. Throws CryptographyException on
    /// platforms where the RSA.Create factory cannot satisfy the key size.
    /// </summary>
    public RsaKeyPair Generate()
    {
        try
        {
            // A platform that cannot produce a 2048-bit key raises CryptographicException here,
            // rewrapped below.
            var rsa = RSA.Create(KeySizeBits);
            return new RsaKeyPair(rsa);
        }
        catch (CryptographicException ex)
        {
            throw new CryptographyException($"Failed to generate a client RSA-{KeySizeBits} key pair.", ex);
        }
    }

    /// <summary>
    /// Reconstitutes a key pair from the persisted PKCS#8 PrivateKeyInfo bytes
    /// produced by RsaKeyPair.ExportPkcs8PrivateKey. Throws CryptographyException
    /// rather than swallowing if the bytes are malformed so a corrupt
    /// client_private_key_pem.enc surfaces cleanly at deserialization time.
    /// </summary>
    public RsaKeyPair FromPkcs8PrivateKey(byte[] pkcs8PrivateKey)
    {
        ArgumentNullException.ThrowIfNull(pkcs8PrivateKey);

        // Created outside the try so the catch can dispose it; otherwise malformed bytes would
        // leak the handle.
        var rsa = RSA.Create();
        try
        {
            rsa.ImportPkcs8PrivateKey(pkcs8PrivateKey, out _);
        }
        catch (CryptographicException ex)
        {
            // Disposed here because no RsaKeyPair ever takes ownership of a failed import.
            rsa.Dispose();
            throw new CryptographyException("Failed to import the persisted client private key (PKCS#8).", ex);
        }

        // From here the RsaKeyPair owns rsa and disposes it with itself.
        return new RsaKeyPair(rsa);
    }
}
