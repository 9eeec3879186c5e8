/*
 * Loads a certificate from the configured file path and adds it to the local machine's trusted
 * root store. If a certificate with the same thumbprint is already there, it does nothing.
 */
using System.Security.Cryptography.X509Certificates;

namespace Soltenor.Core.Certificates;

public sealed class CertificateManager : ICertificateManager
{
    private readonly string _certificatePath;

    public CertificateManager(string certificatePath)
    {
        _certificatePath = certificatePath;
    }

    public void InstallRootCertificate()
    {
        using var cert = new X509Certificate2(_certificatePath);

        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);

        // Check if already installed
        if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count == 0)
        {
            store.Add(cert);
        }
    }
}
