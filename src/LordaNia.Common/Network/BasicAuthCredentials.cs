namespace LordaNia.Common.Network;

/// <summary>
/// Per-device HTTP Basic auth credentials (<c>device_id</c> + <c>secret</c>) negotiated
/// with the Orchestrator during registration. Sent on every authenticated request as
/// <c>Authorization: Basic base64(device_id:secret)</c>.
/// See <see cref="IShieldNetworkClient.UpdateDeviceAsync"/> for the canonical use.
/// </summary>
public sealed record BasicAuthCredentials(string DeviceId, string Secret);
