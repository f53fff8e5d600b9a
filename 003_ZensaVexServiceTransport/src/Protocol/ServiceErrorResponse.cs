/*
 * Error body of a service call: an error code, a message, the request's trace id, and optional
 * per-field errors.
 */
namespace ZensaVex.ServiceTransport.Protocol;

public sealed class ServiceErrorResponse
{
    public ServiceErrorCode Code { get; set; }
    public string Message { get; set; } = string.Empty;
    public string TraceId { get; set; } = string.Empty;
    public List<ServiceFieldError>? Errors { get; set; }
}
