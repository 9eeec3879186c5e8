using System.Text.Json.Serialization;

namespace LordaNia.Common.Network.Dtos.Registration;

/// <summary>
/// Request body for <c>POST /device/encrypted</c>: the device id plus the encrypted
/// registration token.
/// </summary>
public sealed class PostEncryptedRegistrationRequestDto
{
    [JsonPropertyName("device_id")]
    public required string DeviceId { get; init; }

    /// <summary>
    /// The wire key stays jwt_token even if the property is renamed, because the attribute pins it.
    /// </summary>
    [JsonPropertyName("jwt_token")]
    public required string JwtToken { get; init; }
}
