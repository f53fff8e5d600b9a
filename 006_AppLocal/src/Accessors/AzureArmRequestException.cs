using System.Net;

namespace App.Local.Accessors;

/// <summary>
/// A Resource Manager request that came back with an error status; the message carries the body.
/// </summary>
public sealed class AzureArmRequestException : Exception
{
    public AzureArmRequestException(HttpMethod method, string path, HttpStatusCode statusCode, string body)
        : base($"Azure request {method} {path} failed ({(int)statusCode} {statusCode}). {body}".TrimEnd())
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
