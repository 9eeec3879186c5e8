using System.Text.Json.Serialization;

namespace Soltenor.Core.Storage.Dtos;

/// <summary>
/// An Extended DNS Error option as stored in the <c>edeOptions</c> JSON column.
/// </summary>
public class EdeOptionDto
{
    /// <summary>
    /// These names must match keys already stored in the edeOptions column.
    /// </summary>
    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }
}
