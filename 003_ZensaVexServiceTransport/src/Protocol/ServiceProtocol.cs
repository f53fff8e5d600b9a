/*
 * Endpoint path for service invocation and the actor authorization header name.
 */
namespace ZensaVex.ServiceTransport.Protocol;

public static class ServiceProtocol
{
    public const string InvokeRoute = "/api/service/v1/invoke";
    public const string ActorAuthorizationHeader = "X-ZensaVex-Actor-Authorization";
}
