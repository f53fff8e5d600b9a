namespace Contracts.Dto.Design;

public class DesignFileDiffDto
{
}
