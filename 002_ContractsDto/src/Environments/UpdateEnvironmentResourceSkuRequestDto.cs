/*
 * Changes the SKU of one resource, named by its resource key, in a project environment; every
 * string defaults to empty.
 */
using System;

namespace Contracts.Dto.Environments;

public class UpdateEnvironmentResourceSkuRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public string ResourceKey { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
}
