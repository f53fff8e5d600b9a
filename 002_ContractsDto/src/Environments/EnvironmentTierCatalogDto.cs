/*
 * Lists tier options for one resource key under a deployment provider; Options starts as an empty
 * list.
 */
using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Dto.Environments;

public class EnvironmentTierCatalogDto
{
    public DeploymentProviderType Provider { get; set; }
    public string ResourceKey { get; set; } = string.Empty;
    public List<EnvironmentTierOptionDto> Options { get; set; } = new();
}
