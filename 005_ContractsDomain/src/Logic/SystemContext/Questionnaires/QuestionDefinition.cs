/*
 * Defines one question: its key, prompt, answer type and required flag, plus its choices and
 * limits.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext.Questionnaires;

public class QuestionDefinition
{
    public string Key { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
    public string? HelpText { get; set; }
    public QuestionnaireQuestionType Type { get; set; }
    public bool IsRequired { get; set; }
    /// <summary>
    /// Starts empty rather than null, so code can add choices or loop over them without a null
    /// check.
    /// </summary>
    public List<AnswerOption> Options { get; set; } = new List<AnswerOption>();
    /// <summary>
    /// Starts as an instance with every bound null, so Constraints is never null on a new question.
    /// </summary>
    public QuestionConstraints Constraints { get; set; } = new QuestionConstraints();
}
