/*
 * Contract for reading a token from a request and checking access to a method.
 */
using App.ServiceInvoker.Reflection;
using Microsoft.AspNetCore.Http;

namespace App.ServiceInvoker.Interfaces;

public interface IAuthHandler
{
    void ValidateAccess(MethodMetadata methodMetadata);

    void ParseToken(HttpRequest request);
}
