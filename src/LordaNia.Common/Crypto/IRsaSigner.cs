using System.Security.Cryptography;

namespace LordaNia.Common.Crypto;

/// <summary>
/// RsaSigner does not dispose privateKey; the caller still owns it.
/// </summary>
public interface IRsaSigner
{
    /// <summary>
    /// RS256 signs `data` with the supplied RSA private key using PKCS#1 v1.5 +
    /// SHA-256.
    /// </summary>
    byte[] SignRs256(ReadOnlySpan<byte> data, RSA privateKey);
}
