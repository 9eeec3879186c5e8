/*
 * Wraps the network client for the registration calls, which the use case makes in order. The two
 * key calls return the server's text trimmed. Completion parses the server key and replaces the
 * plain secret with its RSA-OAEP-SHA256 ciphertext in Base64. It then serializes that copy to
 * UTF-8 JSON and wraps the bytes in an RS256 JWT built with the device's key pair. Update and
 * deregister pass straight through with basic-auth credentials.
 */
using System.Text;
using System.Text.Json;
using LordaNia.Common.Crypto;
using LordaNia.Common.Network;
using LordaNia.Common.Network.Client;
using LordaNia.Common.Network.Dtos.Registration;
using LordaNia.Common.Network.Registration;
using Microsoft.Extensions.Logging;

namespace LordaNia.Service.Workflow.Registration;

/// <summary>
/// The registration calls against the Orchestrator: server key, client key, and the
/// encrypted-and-signed registration step.
/// </summary>
public sealed class DeviceRegistrationRepository : IDeviceRegistrationRepository
{
    private readonly IShieldNetworkClient _network;
    private readonly IServerPublicKeyParser _keyParser;
    private readonly IRsaOaepEncryptor _encryptor;
    private readonly IJwtBuilder _jwtBuilder;
    private readonly ILogger<DeviceRegistrationRepository> _logger;

    public DeviceRegistrationRepository(
        IShieldNetworkClient network,
        IServerPublicKeyParser keyParser,
        IRsaOaepEncryptor encryptor,
        IJwtBuilder jwtBuilder,
        ILogger<DeviceRegistrationRepository> logger)
    {
        _network = network;
        _keyParser = keyParser;
        _encryptor = encryptor;
        _jwtBuilder = jwtBuilder;
        _logger = logger;
    }

    public async Task<string> FetchServerPublicKeyAsync(CancellationToken ct = default) =>
        (await _network.GetServerPublicKeyAsync(ct)).Trim();

    public async Task<string> SubmitClientPublicKeyAsync(string deviceId, string publicKeyBase64, CancellationToken ct = default) =>
        (await _network.PostClientKeyAsync(new PostClientKeyRequestDto { DeviceId = deviceId, PublicKey = publicKeyBase64 }, ct)).Trim();

    public async Task CompleteRegistrationAsync(
        DeviceRegistrationPayloadDto payload,
        string serverPublicKeyBase64,
        RsaKeyPair keyPair,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(keyPair);

        // The parsed server key is disposed when the method returns.
        using var serverKey = _keyParser.Parse(serverPublicKeyBase64);
        var encryptedSecret = _encryptor.EncryptOaepSha256(Encoding.UTF8.GetBytes(payload.Secret), serverKey);
        // A new DTO is built instead of changing the caller's payload, so the payload passed in
        // still holds the plain secret.
        var sealedPayload = new DeviceRegistrationPayloadDto
        {
            Secret = Convert.ToBase64String(encryptedSecret),
            Version = payload.Version,
            Os = payload.Os,
            OsSubclass = payload.OsSubclass,
            RegToken = payload.RegToken,
            DeviceData = payload.DeviceData,
        };

        // The JWT is built over these exact bytes, so any change to RegistrationJson.Options
        // changes what the server receives.
        var json = JsonSerializer.SerializeToUtf8Bytes(sealedPayload, RegistrationJson.Options);
        var jwt = _jwtBuilder.BuildRs256(json, keyPair.Rsa);
        // The device id is sent in the request next to the token as well as inside the signed
        // payload.
        await _network.PostEncryptedRegistrationAsync(
            new PostEncryptedRegistrationRequestDto { DeviceId = payload.DeviceData.DeviceId, JwtToken = jwt }, ct);
        _logger.LogInformation("Encrypted registration submitted for device {DeviceId}.", payload.DeviceData.DeviceId);
    }

    public Task UpdateDeviceAsync(BasicAuthCredentials credentials, DeviceUpdateRequestDto request, CancellationToken ct = default) =>
        _network.UpdateDeviceAsync(credentials, request, ct);

    public Task DeregisterDeviceAsync(BasicAuthCredentials credentials, CancellationToken ct = default) =>
        _network.DeregisterDeviceAsync(credentials, ct);
}
