/*
 * Device metadata nested in the registration payload. Its snake_case wire names are fixed by
 * JsonPropertyName, and all six properties are required, so every initializer must set each one.
 */
using System.Text.Json.Serialization;

namespace LordaNia.Common.Network.Dtos.Registration;

/// <summary>
/// Descriptive hardware/user metadata for a device.
/// </summary>
public sealed class DeviceDataDto
{
    /// <summary>
    /// Unlike DeviceUpdateDataDto, this type carries device_id.
    /// </summary>
    [JsonPropertyName("device_id")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("device_name")]
    public required string DeviceName { get; init; }

    [JsonPropertyName("username")]
    public required string Username { get; init; }

    [JsonPropertyName("device_architecture")]
    public required string DeviceArchitecture { get; init; }

    [JsonPropertyName("device_info")]
    public required string DeviceInfo { get; init; }

    [JsonPropertyName("organization")]
    public required string Organization { get; init; }
}
