using System.Security.Cryptography;

namespace LordaNia.Common.Crypto;

/// <summary>
/// Owns a RSA handle and exposes the two ways the client uses it: the SPKI base64
/// public half that goes to the server registration endpoint, and the PKCS#8 raw
/// private bytes that the orchestrator caches and AES-GCM-encrypts at rest. The
/// pair lifetime tracks the orchestrator's so the underlying RSA is disposed once
/// the registration flow completes; callers MUST use this within a using scope.
/// </summary>
public sealed class RsaKeyPair : IDisposable
{
    /// <summary>
    /// Makes Dispose idempotent: a second call returns without disposing Rsa again.
    /// </summary>
    private bool _disposed;

    public RSA Rsa { get; }

    public RsaKeyPair(RSA rsa)
    {
        Rsa = rsa ?? throw new ArgumentNullException(nameof(rsa));
    }

    /// <summary>
    /// Returns the base64-encoded SubjectPublicKeyInfo (SPKI) half of this key pair -
    /// the wire format the server expects when registering the client.
    /// </summary>
    public string PublicKeySpkiBase64()
    {
        // SPKI carries only the public modulus and exponent, so this is the half that may leave
        // the process.
        var spki = Rsa.ExportSubjectPublicKeyInfo();
        return Convert.ToBase64String(spki);
    }

    /// <summary>
    /// Returns the raw PKCS#8 PrivateKeyInfo bytes of this key pair. Callers are
    /// responsible for encrypting these bytes (AES-GCM with the device secret)
    /// before persisting to disk - this type returns raw bytes so a caller can
    /// decide how long they live in memory.
    /// </summary>
    public byte[] ExportPkcs8PrivateKey()
    {
        // The returned array holds the private key unencrypted; the caller decides when to clear
        // it.
        return Rsa.ExportPkcs8PrivateKey();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Rsa keeps pointing at the disposed instance, so later exports through it fail.
        Rsa.Dispose();
    }
}
