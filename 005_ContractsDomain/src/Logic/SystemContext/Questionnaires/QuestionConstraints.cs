/*
 * Holds optional limits for a question's answer, where a null bound means that side is unchecked.
 */
namespace Contracts.Domain.Logic.SystemContext.Questionnaires;

public class QuestionConstraints
{
    public int? MinLength { get; set; }
    public int? MaxLength { get; set; }
    public double? MinValue { get; set; }
    public double? MaxValue { get; set; }
    public int? MinSelections { get; set; }
    public int? MaxSelections { get; set; }
}
