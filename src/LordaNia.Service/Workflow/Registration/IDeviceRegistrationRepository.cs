/*
 * Declares the server calls behind the device lifecycle. It fetches the server public key and
 * submits the client public key for a device id. It completes registration with a payload, the
 * server key and an RSA key pair. Updates and deregistration use basic-auth credentials.
 */
using LordaNia.Common.Crypto;
using LordaNia.Common.Network;
using LordaNia.Common.Network.Dtos.Registration;

namespace LordaNia.Service.Workflow.Registration;

/// <summary>Thin wrapper over the Register/Deregister/Update-Device calls so the use-case is testable.</summary>
public interface IDeviceRegistrationRepository
{
    Task<string> FetchServerPublicKeyAsync(CancellationToken ct = default);

    Task<string> SubmitClientPublicKeyAsync(string deviceId, string publicKeyBase64, CancellationToken ct = default);

    Task CompleteRegistrationAsync(
        DeviceRegistrationPayloadDto payload,
        string serverPublicKeyBase64,
        RsaKeyPair keyPair,
        CancellationToken ct = default);

    Task UpdateDeviceAsync(BasicAuthCredentials credentials, DeviceUpdateRequestDto request, CancellationToken ct = default);
    Task DeregisterDeviceAsync(BasicAuthCredentials credentials, CancellationToken ct = default);
}
