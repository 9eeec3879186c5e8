using System.Security.Cryptography;
using System.Text;

namespace LordaNia.Common.Crypto;

/// <summary>
/// Builds and signs an RS256 JWT consisting of three base64url-without-padding
/// segments joined by '.': header, payload, signature. The server's JwtFormatValidator
/// requires ALL THREE segments to be non-empty and base64url, so we never produce a
/// 2-part token. The signing input is the literal ASCII bytes "header.payload" - NOT
/// the base64 of those bytes - which is the subtle gotcha that makes server-side
/// signature validation fail on inputs that look right but were hashed wrong.
/// </summary>
public sealed class JwtBuilder : IJwtBuilder
{
    /// <summary>
    /// Fixed header, so its base64url segment is identical in every token; the alg value must match
    /// the RS256 signature produced below.
    /// </summary>
    private const string HeaderJson = "{\"alg\":\"RS256\",\"typ\":\"JWT\"}";

    private readonly IRsaSigner _signer;

    public JwtBuilder(IRsaSigner signer)
    {
        _signer = signer ?? throw new ArgumentNullException(nameof(signer));
    }

    /// <summary>
    /// Signs and base64url-encodes a JWT around the supplied payload, using the
    /// given RSA private key. The returned string always contains exactly two '.'
    /// separators (three segments total); the signing input is the ASCII bytes of
    /// "headerB64.payloadB64", NOT the base64 of those bytes, which is the wire-format
    /// gotcha that would otherwise fail server-side RS256 validation.
    /// </summary>
    public string BuildRs256(ReadOnlySpan<byte> payloadJsonUtf8, RSA privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);

        string headerB64 = Base64Url.Encode(Encoding.UTF8.GetBytes(HeaderJson));
        string payloadB64 = Base64Url.Encode(payloadJsonUtf8);

        string signingInput = headerB64 + "." + payloadB64;
        // Base64url output is pure ASCII, so ASCII encoding loses nothing here.
        byte[] signingInputBytes = Encoding.ASCII.GetBytes(signingInput);
        byte[] signature = _signer.SignRs256(signingInputBytes, privateKey);

        string signatureB64 = Base64Url.Encode(signature);

        // Reuses the exact string that was signed, so the first two segments always match the
        // signed bytes.
        return signingInput + "." + signatureB64;
    }
}
