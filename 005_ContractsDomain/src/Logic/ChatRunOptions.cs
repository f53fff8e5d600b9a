/*
 * Model, reasoning effort and verbosity, fixed in the constructor and read-only afterwards; the
 * constructor stores them as given, without checks.
 */
namespace Contracts.Domain.Logic;

public sealed class ChatRunOptions
{
    public ChatRunOptions(string model, string reasoningEffort, string verbosity)
    {
        Model = model;
        ReasoningEffort = reasoningEffort;
        Verbosity = verbosity;
    }

    public string Model { get; }
    public string ReasoningEffort { get; }
    public string Verbosity { get; }
}
