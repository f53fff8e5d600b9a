using Contracts.Dto.Environments;
using Microsoft.Extensions.Logging;

namespace App.Local.Utilities;

/// <summary>
/// Represents a step in a saga with its action and compensation logic
/// </summary>
/// <typeparam name="T">The type of progress report for this step</typeparam>
public class SagaStep<T>
{
    public string Name { get; }
    public Func<IAsyncEnumerable<T>> Action { get; }
    public Func<Task>? Compensation { get; }
    /// <summary>
    /// Settable so an orchestrator can record progress; starts as NotStarted for every new step.
    /// </summary>
    public SagaStepState State { get; set; } = SagaStepState.NotStarted;

    /// <summary>
    /// Name and action are required; a null compensation means the step has nothing to undo.
    /// </summary>
    public SagaStep(string name, Func<IAsyncEnumerable<T>> action, Func<Task>? compensation = null)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Action = action ?? throw new ArgumentNullException(nameof(action));
        Compensation = compensation;
    }
}
