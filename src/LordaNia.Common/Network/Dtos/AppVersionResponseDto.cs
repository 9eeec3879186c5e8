/*
 * Deserialized app-version response, holding lists of supported and recommended version strings.
 */
using System.Text.Json.Serialization;

namespace LordaNia.Common.Network.Dtos;

public sealed class AppVersionResponseDto
{
    [JsonPropertyName("supported")]
    public List<string> Supported { get; set; }

    [JsonPropertyName("recommended")]
    public List<string> Recommended { get; set; }
}
