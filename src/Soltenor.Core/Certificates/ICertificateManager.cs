/*
 * Abstraction over installing the root certificate, implemented by CertificateManager.
 */
namespace Soltenor.Core.Certificates;

public interface ICertificateManager
{
    void InstallRootCertificate();
}
