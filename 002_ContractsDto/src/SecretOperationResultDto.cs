/*
 * Reports a secret operation's success, an optional message and, when present, the secret's id.
 */
namespace Contracts.Dto;

public class SecretOperationResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public Guid? SecretId { get; set; }
}
