/*
 * Values equal HTTP status codes; the last three members are aliases sharing earlier values.
 */
namespace ZensaVex.ServiceTransport.Protocol;

public enum ServiceErrorCode
{
    InvalidRequest = 400,
    Unauthenticated = 401,
    Forbidden = 403,
    NotFound = 404,
    Conflict = 409,
    Internal = 500,
    Unavailable = 503,
    InvalidArgument = InvalidRequest,
    PermissionDenied = Forbidden,
    ServiceUnavailable = Unavailable
}
