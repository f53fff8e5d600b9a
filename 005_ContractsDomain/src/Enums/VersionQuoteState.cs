/*
 * Version quote states; None is the zero default value.
 */
namespace Contracts.Domain.Enums;

public enum VersionQuoteState
{
    None,
    WaitingForQuote,
    QuoteCompleted
}
