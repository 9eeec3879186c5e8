/*
 * Keeps the device's server registration in step with a locally stored record. SynchronizeAsync
 * registers when no record is stored. Otherwise it checks in with the stored id and secret as
 * basic-auth credentials, and registers again from scratch if the server answers NotProvisioned.
 * In every other case it sends the current device details and saves the new check-in time.
 * RegisterAsync saves a record only after its last network step succeeds, so a failure part way
 * leaves nothing stored and the next synchronize starts over. DeregisterAsync clears the record
 * only after the server call returns.
 */
using System.Security.Cryptography;
using LordaNia.Common.Crypto;
using LordaNia.Common.Network;
using LordaNia.Common.Network.Client;
using LordaNia.Common.Network.Dtos.Registration;
using LordaNia.Common.Network.Registration;
using LordaNia.Service.Storage.Registration;
using Microsoft.Extensions.Logging;

namespace LordaNia.Service.Workflow.Registration;

/// <summary>
/// Registers the device on first run, checks in and updates it on later runs, registers it
/// afresh when the server no longer knows it, and deregisters it on request.
/// </summary>
public sealed class RegisterDeviceUseCase : IRegisterDeviceUseCase
{
    private const int SecretSizeBytes = 32;

    private readonly IDeviceRegistrationRepository _repository;
    private readonly IRegistrationStore _store;
    private readonly IDeviceInfoProvider _deviceInfo;
    private readonly IRsaKeyPairFactory _keyPairFactory;
    private readonly IShieldNetworkClient _network;
    private readonly TimeProvider _time;
    private readonly ILogger<RegisterDeviceUseCase> _logger;

    public RegisterDeviceUseCase(
        IDeviceRegistrationRepository repository,
        IRegistrationStore store,
        IDeviceInfoProvider deviceInfo,
        IRsaKeyPairFactory keyPairFactory,
        IShieldNetworkClient network,
        TimeProvider time,
        ILogger<RegisterDeviceUseCase> logger)
    {
        _repository = repository;
        _store = store;
        _deviceInfo = deviceInfo;
        _keyPairFactory = keyPairFactory;
        _network = network;
        _time = time;
        _logger = logger;
    }

    public async Task SynchronizeAsync(CancellationToken ct = default)
    {
        var record = _store.Load();
        if (record is null)
        {
            await RegisterAsync(ct);
            return;
        }

        var credentials = new BasicAuthCredentials(record.DeviceId, record.Secret);
        // Only NotProvisioned leads to re-registration; any other result goes on to the update.
        // Exceptions from the check-in propagate to the caller.
        if (await _network.CheckInAsync(credentials, ct) == DeviceCheckInResult.NotProvisioned)
        {
            _logger.LogWarning("Device {DeviceId} is no longer registered on the server; registering afresh.", record.DeviceId);
            // The record is cleared before registering, so that if registration fails the stale
            // credentials are not tried again on the next run.
            _store.Clear();
            await RegisterAsync(ct);
            return;
        }

        await _repository.UpdateDeviceAsync(credentials, new DeviceUpdateRequestDto
        {
            DeviceData = new DeviceUpdateDataDto
            {
                DeviceName = _deviceInfo.DeviceName,
                Username = Environment.UserName,
                DeviceArchitecture = _deviceInfo.DeviceArchitecture,
                DeviceInfo = _deviceInfo.DeviceInfo,
                Organization = _deviceInfo.Organization,
            },
        }, ct);
        // The with expression copies the loaded record, changing only LastCheckInAt; the id,
        // secret and keys stay as stored.
        _store.Save(record with { LastCheckInAt = _time.GetUtcNow() });
        _logger.LogInformation("Device {DeviceId} checked in and updated.", record.DeviceId);
    }

    public async Task DeregisterAsync(CancellationToken ct = default)
    {
        var record = _store.Load();
        if (record is null)
        {
            _logger.LogInformation("Deregister: no device is registered.");
            return;
        }

        // If this call throws, the record stays stored, so a later deregister can try again.
        await _repository.DeregisterDeviceAsync(new BasicAuthCredentials(record.DeviceId, record.Secret), ct);
        _store.Clear();
        _logger.LogInformation("Device {DeviceId} deregistered.", record.DeviceId);
    }

    private async Task RegisterAsync(CancellationToken ct)
    {
        var deviceId = _deviceInfo.DeviceId;
        // The steps keep this order because the token returned for the client key becomes the
        // payload's RegToken, and the server key is needed to seal the secret.
        var serverKey = await _repository.FetchServerPublicKeyAsync(ct);
        // The key pair lives until the method ends, after CompleteRegistrationAsync has signed
        // with it and its private key has been exported into the record.
        using var keyPair = _keyPairFactory.Generate();
        var token = await _repository.SubmitClientPublicKeyAsync(deviceId, keyPair.PublicKeySpkiBase64(), ct);
        // A fresh 32-byte random secret. Its plain text goes into the stored record, while
        // CompleteRegistrationAsync sends only its encrypted form.
        var secret = Base64Url.Encode(RandomNumberGenerator.GetBytes(SecretSizeBytes));

        var payload = new DeviceRegistrationPayloadDto
        {
            Secret = secret,
            Version = _deviceInfo.AppVersion,
            Os = _deviceInfo.Os,
            OsSubclass = _deviceInfo.OsSubclass,
            RegToken = token,
            DeviceData = new DeviceDataDto
            {
                DeviceId = deviceId,
                DeviceName = _deviceInfo.DeviceName,
                Username = Environment.UserName,
                DeviceArchitecture = _deviceInfo.DeviceArchitecture,
                DeviceInfo = _deviceInfo.DeviceInfo,
                Organization = _deviceInfo.Organization,
            },
        };
        await _repository.CompleteRegistrationAsync(payload, serverKey, keyPair, ct);

        // Saved only after CompleteRegistrationAsync returns, so an exception in any earlier step
        // leaves no record behind.
        _store.Save(new RegistrationRecord
        {
            DeviceId = deviceId,
            Secret = secret,
            PrivateKeyPkcs8 = keyPair.ExportPkcs8PrivateKey(),
            ServerPublicKeyBase64 = serverKey,
            LastCheckInAt = _time.GetUtcNow(),
        });
        _logger.LogInformation("Device {DeviceId} registered.", deviceId);
    }
}
