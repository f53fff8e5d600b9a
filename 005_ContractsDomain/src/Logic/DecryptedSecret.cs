/*
 * A secret with its plain value, marked SensitiveData, plus id, name, optional description and
 * creation and update times.
 */
namespace Contracts.Domain.Logic;

public class DecryptedSecret
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    [SensitiveData]
    public string DecryptedSecretValue { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
