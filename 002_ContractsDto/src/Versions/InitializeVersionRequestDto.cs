/*
 * Carries only the id of the project whose version is to be initialized.
 */
namespace Contracts.Dto.Versions;

public class InitializeVersionRequestDto
{
    public Guid ProjectId { get; set; }
}
