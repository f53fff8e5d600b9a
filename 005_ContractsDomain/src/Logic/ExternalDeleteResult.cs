/*
 * Reports the outcome of an external delete; Ok can mark a missing target as success.
 */
namespace Contracts.Domain.Logic;

public sealed record ExternalDeleteResult(bool Success, bool NotFound, string? ErrorMessage)
{
    public static ExternalDeleteResult Ok(bool notFound = false) => new(true, notFound, null);
    public static ExternalDeleteResult Fail(string message) => new(false, false, message);
}
