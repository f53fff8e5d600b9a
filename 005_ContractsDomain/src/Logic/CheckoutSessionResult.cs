/*
 * Holds a checkout session id and URL or an error message, all nullable.
 */
namespace Contracts.Domain.Logic;

public class CheckoutSessionResult
{
    public string? SessionId { get; set; }
    public string? Url { get; set; }
    public string? Error { get; set; }
}
