namespace Contracts.Domain.Logic.SemanticModel;

public class SemanticArchitectureModel
{
}
