namespace LordaNia.Common.Crypto;

/// <summary>
/// Thrown when a cryptography step on the client fails. Carries a typed factory for
/// the payload-too-large case so the registration orchestrator can render a
/// human-readable error ("server's key is too small for the payload") rather than
/// surfacing a raw CryptographicException.
/// </summary>
public sealed class CryptographyException : Exception
{
    public CryptographyException(string message) : base(message)
    {
    }

    public CryptographyException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Builds the canonical payload-too-large exception. RSA-OAEP-SHA256 has a hard
    /// limit of k - 2 * hLen - 2 bytes of plaintext per call, where k is the modulus's
    /// byte length and hLen is the SHA-256 hash size (32). The client fails loudly here;
    /// the remedy is a larger server public key rather than chunking
    /// the payload (which would require hybrid envelope-encryption).
    /// </summary>
    public static CryptographyException PayloadTooLargeForKey(int payloadSize, int maxSize)
    {
        // Worked limit: a 2048-bit key has k = 256, so 256 - 2*32 - 2 = 190 bytes; a 191-byte
        // payload gets this exception.
        return new CryptographyException(
            $"Registration payload is {payloadSize} bytes but the server key only permits {maxSize} bytes under RSA-OAEP-SHA256. " +
            $"The server key must be larger; do not chunk or hybrid-encrypt (spec §4.3).");
    }
}
