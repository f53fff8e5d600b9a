/*
 * Describes one change to a named artifact: its diff type, artifact type and instructions.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;
public class ArtifactChange
{
    public DiffType DiffType { get; set; }
    public string Name { get; set; }
    public ArtifactType ArtifactType { get; set; }
    public List<string> Instructions { get; set; } = new List<string>();
}
