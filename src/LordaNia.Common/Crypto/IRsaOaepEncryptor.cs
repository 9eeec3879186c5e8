using System.Security.Cryptography;

namespace LordaNia.Common.Crypto;

/// <summary>
/// Implementations reject oversize plaintext with CryptographyException rather than splitting it
/// across calls.
/// </summary>
public interface IRsaOaepEncryptor
{
    /// <summary>
    /// Encrypts data with the given public key using OAEP-SHA256. Throws
    /// CryptographyException.PayloadTooLargeForKey when the plaintext is longer than
    /// the key permits.
    /// </summary>
    byte[] EncryptOaepSha256(ReadOnlySpan<byte> plaintext, RSA publicKey);
}
