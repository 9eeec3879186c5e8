using LordaNia.Common.Network.Dtos;
using LordaNia.Common.Network.Dtos.Registration;
using LordaNia.Common.Network.Registration;

namespace LordaNia.Common.Network.Client;

public interface IShieldNetworkClient
{
    /// <summary>
    /// Every method takes an optional token that defaults to none, so callers may omit it.
    /// </summary>
    Task<DomainLookupResponseDto> PerformDomainLookupAsync(string url, string protection, CancellationToken ct = default);

    Task<AppVersionResponseDto> GetAppVersionAsync(string platform, CancellationToken ct = default);

    /// <summary>
    /// Returns the key as a string; decoding it into an RSA is left to the caller.
    /// </summary>
    Task<string> GetServerPublicKeyAsync(CancellationToken ct = default);

    Task<string> PostClientKeyAsync(PostClientKeyRequestDto request, CancellationToken ct = default);

    Task PostEncryptedRegistrationAsync(PostEncryptedRegistrationRequestDto request, CancellationToken ct = default);

    /// <summary>
    /// Device-scoped calls from here on take BasicAuthCredentials; the registration calls above
    /// take none.
    /// </summary>
    Task UpdateDeviceAsync(BasicAuthCredentials credentials, DeviceUpdateRequestDto request, CancellationToken ct = default);

    /// <summary>
    /// Checks with the server whether the registered device is still provisioned, so
    /// the caller can clear local registration state and re-trigger onboarding when
    /// it is not.
    /// </summary>
    Task<DeviceCheckInResult> CheckInAsync(BasicAuthCredentials credentials, CancellationToken ct = default);

    /// <summary>
    /// Deletes the client's device record on the server.
    /// </summary>
    Task DeregisterDeviceAsync(BasicAuthCredentials credentials, CancellationToken ct = default);
}
