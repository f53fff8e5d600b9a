/*
 * The states a saga step can hold, from NotStarted through Compensated.
 */
namespace App.Local.Utilities;

public enum SagaStepState
{
    NotStarted,
    Running,
    Completed,
    Failed,
    Compensated
}
