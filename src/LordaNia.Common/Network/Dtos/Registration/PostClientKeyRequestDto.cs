using System.Text.Json.Serialization;

namespace LordaNia.Common.Network.Dtos.Registration;

/// <summary>
/// Request body for <c>POST /device/key</c>: declares the public key the client intends to use.
/// The response body is returned to the caller as a string.
/// </summary>
public sealed class PostClientKeyRequestDto
{
    /// <summary>
    /// The explicit JsonPropertyName pins these keys regardless of any naming policy set in
    /// RegistrationJson.Options.
    /// </summary>
    [JsonPropertyName("device_id")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("public_key")]
    public required string PublicKey { get; init; }
}
