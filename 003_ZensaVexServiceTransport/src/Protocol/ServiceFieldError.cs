/*
 * One field-level error: the field's name, a code string and a message.
 */
namespace ZensaVex.ServiceTransport.Protocol;

public sealed class ServiceFieldError
{
    public string Field { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
