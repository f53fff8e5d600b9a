/*
 * Six answer types a questionnaire question can take; ShortText is the default.
 */
namespace Contracts.Domain.Enums;

public enum QuestionnaireQuestionType
{
    ShortText,
    LongText,
    MultipleChoiceSingle,
    MultipleChoiceMultiple,
    Boolean,
    Integer
}
