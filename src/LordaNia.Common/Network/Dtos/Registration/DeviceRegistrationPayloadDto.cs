using System.Text.Json.Serialization;

namespace LordaNia.Common.Network.Dtos.Registration;

/// <summary>
/// Registration payload for a device: its secret or registration token, client version,
/// operating system and device metadata.
/// </summary>
public sealed class DeviceRegistrationPayloadDto
{
    /// <summary>
    /// Secret and RegToken are both required, so every payload must set both even when only one is
    /// meaningful.
    /// </summary>
    [JsonPropertyName("secret")]
    public required string Secret { get; init; }

    [JsonPropertyName("version")]
    public required string Version { get; init; }

    [JsonPropertyName("os")]
    public required string Os { get; init; }

    [JsonPropertyName("os_subclass")]
    public required string OsSubclass { get; init; }

    [JsonPropertyName("reg_token")]
    public required string RegToken { get; init; }

    /// <summary>
    /// This is serialized as a nested object under device_data, including its own device_id.
    /// </summary>
    [JsonPropertyName("device_data")]
    public required DeviceDataDto DeviceData { get; init; }
}
