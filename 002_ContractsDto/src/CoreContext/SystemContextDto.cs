/*
 * Gathers workflows, user types, term definitions, resources, device platform posture, overview
 * and design text, and a design brief into one payload.
 */
using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Dto.CoreContext;

public class SystemContextDto
{
    /// <summary>
    /// Starts every list and both strings empty, so a new instance has no null collections or text;
    /// DesignBrief gets its own initializer.
    /// </summary>
    public SystemContextDto()
    {
        Workflows = new List<WorkflowDto>();
        UserTypes = new List<UserTypeDto>();
        TermDefinitions = new List<TermDefinitionDto>();
        Resources = new List<ResourceDto>();
        Overview = string.Empty;
        Design = string.Empty;
    }

    public List<WorkflowDto> Workflows { get; set; }
    public List<UserTypeDto> UserTypes { get; set; }
    public List<TermDefinitionDto> TermDefinitions { get; set; }
    public List<ResourceDto> Resources { get; set; }

    public ProjectDevicePlatformPosture DevicePlatformPosture { get; set; }

    public string Overview { get; set; }

    public string Design { get; set; }

    public DesignBriefDto DesignBrief { get; set; } = new DesignBriefDto();

    /// <summary>
    /// This is a separate flag set by whoever fills the object; nothing here derives it from
    /// DesignBrief.
    /// </summary>
    public bool IsDesignBriefComplete { get; set; }
}
