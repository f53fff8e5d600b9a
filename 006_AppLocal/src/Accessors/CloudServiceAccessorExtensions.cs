namespace App.Local.Accessors;

/// <summary>
/// The other call shapes used for <see cref="CloudServiceAccessor.InvokeCloudMethodAsync{T}"/>, mapped onto the one
/// real method. That method always sends the signed-in user's bearer token and always turns a 409 <c>ERROR:</c> body
/// into a <see cref="App.ServiceInvoker.UserFacingException"/>, so the authentication, scope and error-display flags
/// below change nothing; only the logging flags and <c>considerResponseIsEmptyAnError</c> are carried over.
/// </summary>
public static class CloudServiceAccessorExtensions
{
    public static Task<T> InvokeCloudMethodAsync<T>(
        this CloudServiceAccessor accessor,
        string areaName,
        string methodName,
        object param,
        bool considerResponseIsEmptyAnError,
        bool showInputValidationErrorMessage)
        => accessor.InvokeCloudMethodAsync<T>(areaName, methodName, param, considerResponseIsEmptyAnError: considerResponseIsEmptyAnError);

    public static Task<T> InvokeCloudMethodAsync<T>(
        this CloudServiceAccessor accessor,
        string managerName,
        string methodName,
        object? requestPayload,
        bool requiresAuthentication = true,
        bool requiresEncryption = true,
        bool isUserScoped = true,
        bool requireAuthenticatedUser = true,
        bool throwIfFailed = true,
        bool requireAuth = true,
        bool returnNullOnUnauthorized = false,
        bool suppressSessionRebindCallback = false,
        bool suppressInvocationLogging = false,
        bool isInternalRpc = false)
        => accessor.InvokeCloudMethodAsync<T>(managerName, methodName, requestPayload!, skipLogging: suppressInvocationLogging || isInternalRpc);
}
