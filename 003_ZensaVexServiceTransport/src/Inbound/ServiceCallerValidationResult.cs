/*
 * Result of caller validation: success means Caller is set, and Unavailable marks failures to get
 * signing keys.
 */
using ZensaVex.ServiceTransport.Identity;

namespace ZensaVex.ServiceTransport.Inbound;

public sealed record ServiceCallerValidationResult(
    ServiceCaller? Caller,
    string? FailureReason,
    bool Unavailable = false)
{
    public bool Succeeded => Caller is not null;
}
