namespace LordaNia.Common.Crypto;

/// <summary>
/// Both methods return an RsaKeyPair that owns its RSA, so the caller must dispose it.
/// </summary>
public interface IRsaKeyPairFactory
{
    /// <summary>Generates a fresh 2048-bit RSA key pair.</summary>
    RsaKeyPair Generate();

    /// <summary>
    /// Imports a RSA private key from PKCS#8 DER bytes (the client_private_key_pem.enc
    /// payload after a successful AES-GCM unseal). Throws if the bytes are not a valid
    /// PKCS#8 structure.
    /// </summary>
    RsaKeyPair FromPkcs8PrivateKey(byte[] pkcs8PrivateKey);
}
