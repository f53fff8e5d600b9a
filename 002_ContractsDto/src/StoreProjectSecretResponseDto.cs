/*
 * Reports whether a project secret was stored, an optional message and the secret's id.
 */
namespace Contracts.Dto;

public class StoreProjectSecretResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public Guid SecretId { get; set; }
}
