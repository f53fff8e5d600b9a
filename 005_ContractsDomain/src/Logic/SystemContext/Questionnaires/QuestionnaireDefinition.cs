/*
 * Holds an ordered list of questions that starts empty, so it is never null.
 */
namespace Contracts.Domain.Logic.SystemContext.Questionnaires;

public class QuestionnaireDefinition
{
    public List<QuestionDefinition> Questions { get; set; } = new List<QuestionDefinition>();
}
