/*
 * Collects answers for a questionnaire, with a creation time and a submission time that stays null
 * until set.
 */
namespace Contracts.Domain.Logic.SystemContext.Questionnaires;

public class QuestionnaireResponse
{
    public List<QuestionAnswer> Answers { get; set; } = new List<QuestionAnswer>();
    public DateTime? SubmittedAtUtc { get; set; }
    /// <summary>
    /// Set to the current UTC time when the object is constructed.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
