using System.Text.Json;
using System.Text.Json.Serialization;

namespace LordaNia.Common.Network.Registration;

/// <summary>
/// Shared <see cref="JsonSerializerOptions"/> for Orchestrator registration traffic, covering
/// both us POSTing the encrypted registration step and deserializing the server's
/// ProblemDetails error responses.
/// </summary>
public static class RegistrationJson
{
    /// <summary>
    /// An unattributed DeviceId serializes as device_id, and nulls are dropped. Changing this
    /// shared instance after first use throws.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
