using System.Security.Cryptography;

namespace LordaNia.Common.Crypto;

/// <summary>
/// The signature covers exactly the two base64url segments joined by '.'; re-encoding either breaks
/// verification.
/// </summary>
public interface IJwtBuilder
{
    /// <summary>
    /// Returns the complete JWS compact form: base64url(header) + "." + base64url(payload) + "."
    /// + base64url(signature). Signing input is the ASCII bytes of those two base64url strings
    /// joined by '.'. The payload must serialize to valid JSON before being passed in.
    /// </summary>
    string BuildRs256(ReadOnlySpan<byte> payloadJsonUtf8, RSA privateKey);
}
