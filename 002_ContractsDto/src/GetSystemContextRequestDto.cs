/*
 * Asks for the system context of the project with id ProjectId.
 */
namespace Contracts.Dto;

public class GetSystemContextRequestDto
{
    public Guid ProjectId { get; set; }
}
