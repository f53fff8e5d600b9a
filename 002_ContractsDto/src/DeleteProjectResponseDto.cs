using System.Text.Json.Serialization;

namespace Contracts.Dto;

/// <summary>
/// The body Supabase returns for DELETE /v1/projects/{ref}.
/// </summary>
public class DeleteProjectResponseDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("ref")]
    public string Ref { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}
