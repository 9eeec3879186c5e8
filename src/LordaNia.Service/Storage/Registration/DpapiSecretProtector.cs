using System.Security.Cryptography;

namespace LordaNia.Service.Storage.Registration
{
    // Windows DPAPI, LocalMachine scope: encrypts under the machine's DPAPI
    // master key; `entropy` adds an app-specific salt so other LocalMachine
    // DPAPI consumers can't decrypt ours without the same salt.
    public sealed class DpapiSecretProtector : ISecretProtector
    {
        /// <summary>
        /// Any process on this machine using the same entropy can decrypt, but ciphertext won't
        /// decrypt on another machine.
        /// </summary>
        private const DataProtectionScope Scope = DataProtectionScope.LocalMachine;

        // App-specific DPAPI entropy.
        private static ReadOnlySpan<byte> Entropy => "DPAPI_ENTROPY_PLACEHOLDER"u8;

        public byte[] Protect(byte[] plaintext)
        {
            ArgumentNullException.ThrowIfNull(plaintext);
            // Unprotect must use the same entropy and scope, or stored ciphertext fails with
            // CryptographicException.
            return ProtectedData.Protect(plaintext, [.. Entropy], Scope);
        }

        public byte[] Unprotect(byte[] ciphertext)
        {
            ArgumentNullException.ThrowIfNull(ciphertext);
            return ProtectedData.Unprotect(ciphertext, [.. Entropy], Scope);
        }
    }
}
