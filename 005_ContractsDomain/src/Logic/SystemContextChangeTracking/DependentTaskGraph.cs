namespace Contracts.Domain.Logic.SystemContextChangeTracking;

public record DependentTaskGraph;
