using System.Text.Json.Serialization;

namespace LordaNia.Common.Network.Dtos.Registration;

/// <summary>
/// ProblemDetails-shaped (RFC 7807) error body returned by the Orchestrator on failed requests.
/// <para>
/// Match on <see cref="Title"/>, never on the human-readable <see cref="Detail"/>.
/// </para>
/// </summary>
public sealed class ApiErrorDto
{
    /// <summary>
    /// Every member is nullable because a body may omit any ProblemDetails field, and absent fields
    /// stay null.
    /// </summary>
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    /// <summary>
    /// This is the body's own status and may be absent. ShieldApiException carries the HTTP status
    /// separately.
    /// </summary>
    [JsonPropertyName("status")]
    public int? Status { get; set; }

    [JsonPropertyName("detail")]
    public string? Detail { get; set; }

    [JsonPropertyName("instance")]
    public string? Instance { get; set; }
}
