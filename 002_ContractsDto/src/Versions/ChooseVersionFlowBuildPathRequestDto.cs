/*
 * Request pairing a project id with one chosen VersionFlowBuildPath enum value.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

public class ChooseVersionFlowBuildPathRequestDto
{
    public Guid ProjectId { get; set; }
    public VersionFlowBuildPath BuildPath { get; set; }
}
