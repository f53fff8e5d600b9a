/*
 * Names a manager and method with a single parameter kept as an undeserialized JsonElement.
 */
using System.Text.Json;

namespace ZensaVex.ServiceTransport.Protocol;

public sealed class ServiceInvokeRequest
{
    public string ManagerName { get; set; } = string.Empty;
    public string MethodName { get; set; } = string.Empty;
    public JsonElement Parameter { get; set; }
}
