/*
 * Body for UpdateDeviceAsync. A null Status is left out of the JSON, so only device_data is sent.
 */
using System.Text.Json.Serialization;

namespace LordaNia.Common.Network.Dtos.Registration;

public sealed class DeviceUpdateRequestDto
{
    [JsonPropertyName("status")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Status { get; init; }

    [JsonPropertyName("device_data")]
    public required DeviceUpdateDataDto DeviceData { get; init; }
}
