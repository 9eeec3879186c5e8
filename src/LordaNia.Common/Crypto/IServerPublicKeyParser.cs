using System.Security.Cryptography;

namespace LordaNia.Common.Crypto;

/// <summary>
/// Each Parse call returns a new RSA instance, so every result needs its own disposal.
/// </summary>
public interface IServerPublicKeyParser
{
    /// <summary>
    /// Parses the server's base64-encoded SPKI/RSA public key blob into a usable
    /// System.Security.Cryptography.RSA instance. The returned RSA is owned by the
    /// caller and must be disposed.
    /// </summary>
    RSA Parse(string base64Spki);
}
