/*
 * Deserialized URL lookup response: whether to block the URL, plus the names of the matched
 * categories.
 */
using System.Text.Json.Serialization;

namespace LordaNia.Common.Network.Dtos;

public sealed class DomainLookupResponseDto
{
    [JsonPropertyName("block")]
    public bool Block { get; set; }

    [JsonPropertyName("categories")]
    public List<string> Categories { get; set; }
}
