using System.Security.Cryptography;

namespace LordaNia.Common.Crypto;

/// <summary>
/// RSA-OAEP-SHA256 encryptor used to encrypt the registration payload with the
/// server's public key. Under OAEP-SHA256 a 2048-bit key permits at most
/// 256 - (2 * 32) - 2 = 190 bytes of plaintext, which is why the registration payload
/// is deliberately short. Throws CryptographyException.PayloadTooLargeForKey when the
/// plaintext exceeds the per-key limit so the caller never silently fails to decrypt
/// on the server side.
/// </summary>
public sealed class RsaOaepEncryptor : IRsaOaepEncryptor
{
    private const int Sha256HashSizeBytes = 32;

    /// <summary>
    /// Encrypts a plaintext blob with the supplied RSA public key using
    /// RSA-OAEP-SHA256 padding. Throws CryptographyException.PayloadTooLargeForKey
    /// when the input is longer than MaxPlaintextSize(publicKey).
    /// </summary>
    public byte[] EncryptOaepSha256(ReadOnlySpan<byte> plaintext, RSA publicKey)
    {
        ArgumentNullException.ThrowIfNull(publicKey);

        // Checked up front so an oversize payload gets a typed error carrying both lengths instead
        // of a provider exception.
        var maxPlaintext = MaxPlaintextSize(publicKey);
        // Zero-length plaintext passes this check; only strictly longer inputs are rejected.
        if (plaintext.Length > maxPlaintext)
        {
            throw CryptographyException.PayloadTooLargeForKey(plaintext.Length, maxPlaintext);
        }

        try
        {
            // ToArray copies the span because this Encrypt overload takes byte[]; publicKey is not
            // disposed here.
            return publicKey.Encrypt(plaintext.ToArray(), RSAEncryptionPadding.OaepSHA256);
        }
        catch (CryptographicException ex)
        {
            throw new CryptographyException(
                "RSA-OAEP-SHA256 encryption of the registration payload failed.", ex);
        }
    }

    private static int MaxPlaintextSize(RSA key)
    {
        // RSA-OAEP max plaintext size per RFC 8017:
        //   k - 2 * hLen - 2
        // where k is the modulus byte size and hLen is the SHA-256 hash size. For a
        // 2048-bit key this is 256 - 64 - 2 = 190 bytes.
        return key.KeySize / 8 - Sha256HashSizeBytes * 2 - 2;
    }
}
