namespace LordaNia.Service.Storage.Registration;

/// <summary>
/// Symmetric encryption for at-rest secrets.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// Unprotect must reverse Protect, so Unprotect(Protect(x)) yields the same bytes as x.
    /// </summary>
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] ciphertext);
}
