/*
 * Holds the config matrix rows of a deployment preview; the list starts empty.
 */
using System.Collections.Generic;

namespace Contracts.Dto.Environments;

public class PreviewDeploymentConfigMatrixDto
{
    public List<ConfigMatrixRowDto> ConfigMatrix { get; set; } = new();
}
