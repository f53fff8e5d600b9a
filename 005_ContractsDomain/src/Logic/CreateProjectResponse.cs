/*
 * Outcome of creating a project: a success flag, project id and name, or an error message with an
 * optional HTTP status.
 */
namespace Contracts.Domain.Logic;

public class CreateProjectResponse
{
    public bool Success { get; set; }
    public string? ProjectId { get; set; }

    public string? ProjectName { get; set; }

    public string? ErrorMessage { get; set; }

    public int? HttpStatusCode { get; set; }
}
