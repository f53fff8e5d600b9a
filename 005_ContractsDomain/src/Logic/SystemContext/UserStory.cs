using System.Text;

namespace Contracts.Domain.Logic.SystemContext;

public class UserStory
{
    public int Id { get; set; }
    public string UserTypeName { get; set; }
    public string Action { get; set; }
    public string Benefit { get; set; }
    public List<string> AcceptanceCriteria { get; set; } = new List<string>();

    public string ToReadableString()
    {
        StringBuilder sb = new StringBuilder();

        string userTypeName = string.IsNullOrWhiteSpace(UserTypeName) ? "user" : UserTypeName.Trim();
        string action = string.IsNullOrWhiteSpace(Action) ? "do something" : Action.Trim();
        string benefit = string.IsNullOrWhiteSpace(Benefit) ? "achieve a goal" : Benefit.Trim();

        sb.AppendLine($"- As a {userTypeName}, I want to {action} so that {benefit}.");

        // Skips the heading when the list is null or empty, and prints each criterion without
        // trimming or a blank check.
        if (AcceptanceCriteria != null && AcceptanceCriteria.Count > 0)
        {
            sb.AppendLine($"  Acceptance Criteria:");
            foreach (var criterion in AcceptanceCriteria)
            {
                sb.AppendLine($"  - {criterion}");
            }
        }

        return sb.ToString();
    }
}
