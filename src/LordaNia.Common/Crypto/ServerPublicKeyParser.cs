using System.Security.Cryptography;

namespace LordaNia.Common.Crypto;

/// <summary>
/// Parses the server's base64 SPKI-encoded RSA public key (the exact value returned
/// by GET /api/v1/registration/server-public-key) into an RSA instance the encryptor
/// can use. Throws CryptographyException for malformed input so the orchestrator can
/// surface a clear "the server's public key is malformed" message rather than a raw
/// FormatException that doesn't carry the operator-actionable next step.
/// </summary>
public sealed class ServerPublicKeyParser : IServerPublicKeyParser
{
    /// <summary>
    /// Decodes a base64-encoded SubjectPublicKeyInfo (SPKI) string into a live
    /// RSA public key. The returned RSA is owned by the caller and must be
    /// disposed. Throws CryptographyException for empty, non-base64, or
    /// not-SPKI-DER-of-an-RSA-key inputs so the caller can branch on a typed failure.
    /// </summary>
    public RSA Parse(string base64Spki)
    {
        // Input is the server's base64 key string itself (not raw DER, not PEM) -
        // any leading/trailing whitespace is an implementation detail of how the server emits
        // the JSON field, so we strip it rather than fail the registration flow.
        if (string.IsNullOrWhiteSpace(base64Spki))
        {
            // Null, empty and whitespace-only strings all land here before any decoding is
            // attempted.
            throw new CryptographyException("Server public key response was empty.");
        }

        byte[] derBytes;
        try
        {
            // Trim removes whitespace only at the ends; FromBase64String itself ignores whitespace
            // inside the string.
            derBytes = Convert.FromBase64String(base64Spki.Trim());
        }
        catch (FormatException ex)
        {
            // The inner FormatException is kept so the original decoding detail is not lost.
            throw new CryptographyException("Server public key was not valid base64.", ex);
        }

        // Created after decoding so a non-base64 input never allocates an RSA.
        var rsa = RSA.Create();
        try
        {
            rsa.ImportSubjectPublicKeyInfo(derBytes, out _);
        }
        catch (CryptographicException ex)
        {
            // Disposed because the caller never receives this instance on failure.
            rsa.Dispose();
            throw new CryptographyException("Server public key was not valid SPKI DER.", ex);
        }

        // Ownership passes to the caller, who must dispose it.
        return rsa;
    }
}
