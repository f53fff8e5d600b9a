using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using ZensaVex.ServiceTransport.Identity;
using ZensaVex.ServiceTransport.Protocol;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace App.ServiceInvoker.ServiceSurface;

// Serializer pair for the service surface. The read side is case-insensitive
// so a client may spell fields in another casing, while the write side keeps
// the app's naming for a predictable contract.
public sealed class ServiceSurfaceSerializer
{
    public ServiceSurfaceSerializer(JsonSerializerOptions appOptions)
    {
        Write = appOptions;
        // This is a copy, so turning on case-insensitive reading never changes the shared app
        // options used for writing.
        Read = new JsonSerializerOptions(appOptions) { PropertyNameCaseInsensitive = true };
    }

    public JsonSerializerOptions Read { get; }
    public JsonSerializerOptions Write { get; }
}

// Implements the single envelope contract for every service request.
// Authentication happens before the body is read, so a caller without
// credentials is refused without influencing a manager, and a manager never
// executes unless its action matches the surface registry.
public sealed class ServiceSurfaceDispatcher
{
    private readonly ServiceSurfaceRegistry _registry;
    private readonly ServiceSurfaceSerializer _serializer;
    private readonly ILogger<ServiceSurfaceDispatcher> _logger;

    public ServiceSurfaceDispatcher(
        ServiceSurfaceRegistry registry,
        ServiceSurfaceSerializer serializer,
        ILogger<ServiceSurfaceDispatcher> logger)
    {
        _registry = registry;
        _serializer = serializer;
        _logger = logger;
    }

    public async Task HandleAsync(HttpContext context)
    {
        var started = Stopwatch.GetTimestamp();
        // Set first so that every response, including each error path, carries no-store.
        context.Response.Headers.CacheControl = "no-store";
        var services = context.RequestServices;
        var auth = services.GetRequiredService<IServiceAuthHandler>();
        ServiceOperationException? authFailure;

        // A token that the server cannot certify at this moment is neither a
        // confirmed identity nor proof that the caller lacks one. 503 lets a
        // client retry it rather than mistaking the outage for a trust decision.
        (var caller, authFailure) = await AuthenticateAsync(() => auth.AuthenticateCallerAsync(context), context);
        // A failure from the auth step already carries its code; 503 means an indeterminate check,
        // not a denial.
        if (authFailure is not null)
        {
            await WriteErrorAsync(context, authFailure.Code, authFailure.Message, null, null, started);
            return;
        }
        // A missing caller with no failure means no credentials were presented, which is a plain
        // 401 rather than a retryable fault.
        if (caller is null)
        {
            await WriteErrorAsync(context, ServiceErrorCode.Unauthenticated,
                "A valid service token is required.", null, null, started);
            return;
        }

        ServiceInvokeRequest? body;
        try
        {
            // The body is read only after the caller is known, so unauthenticated traffic never
            // reaches deserialization.
            body = await context.Request.ReadFromJsonAsync<ServiceInvokeRequest>(
                     _serializer.Read, context.RequestAborted);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Malformed JSON or a wrong content type becomes a null body and gets the same
            // InvalidArgument answer as a request that names nothing.
            body = null;
        }

        if (body is null || string.IsNullOrWhiteSpace(body.ManagerName) || string.IsNullOrWhiteSpace(body.MethodName))
        {
            await WriteErrorAsync(context, ServiceErrorCode.InvalidArgument,
                "The request must name a manager, a method and one parameter.", caller, null, started);
            return;
        }
        var operation = body.ManagerName + "." + body.MethodName;

        // Lookup uses the exact manager and method names; only the JSON field names are read
        // case-insensitively.
        if (!_registry.TryGet(body.ManagerName, body.MethodName, out var entry))
        {
            await WriteErrorAsync(context, ServiceErrorCode.NotFound,
                "Unknown service operation.", caller, operation, started);
            return;
        }
        // Permission is checked before the acting user is authenticated, so a caller without
        // permission never causes an actor sign-in check.
        if (!caller.HasRole(entry.Permission))
        {
            await WriteErrorAsync(context, ServiceErrorCode.PermissionDenied,
                "The calling service is not permitted to run this operation.", caller, operation, started);
            return;
        }

        // Operations that need an acting user authenticate it separately; the
        // caller's own token is never an acting-user prompt.
        ServiceActor? actor = null;
        if (entry.Actor == ActorRequirement.Required)
        {
            (actor, authFailure) = await AuthenticateAsync(() => auth.AuthenticateActorAsync(context), context);
            if (authFailure is not null)
            {
                await WriteErrorAsync(context, authFailure.Code, authFailure.Message, caller, operation, started);
                return;
            }
            if (actor is null)
            {
                await WriteErrorAsync(context, ServiceErrorCode.Unauthenticated,
                    "This operation needs the acting user's valid sign-in.", caller, operation, started);
                return;
            }
        }

        // Validate the known shape of strict request types before deserializing,
        // so unknown, duplicate or null members are rejected.
        List<ServiceFieldError>? shapeErrors =
            StrictRequestShape.IsStrict(entry.RequestType)
                ? StrictRequestShape.Validate(body.Parameter, entry.RequestType)
                : null;
        // Null means the type is not strict and has no shape check; an empty list means it passed.
        if (shapeErrors is { Count: > 0 })
        {
            await WriteErrorAsync(context, ServiceErrorCode.InvalidArgument,
                "One or more fields are invalid.", caller, operation, started, shapeErrors);
            return;
        }

        object? request;
        try
        {
            // A missing or null parameter counts as invalid, because every registered method takes
            // one request object.
            request = body.Parameter.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                ? null
                : body.Parameter.Deserialize(entry.RequestType, _serializer.Read);
        }
        catch (JsonException)
        {
            request = null;
        }
        // This catches both deserialization errors and JSON whose value is null.
        if (request is null)
        {
            await WriteErrorAsync(context, ServiceErrorCode.InvalidArgument,
                "The parameter is not a valid " + entry.RequestType.Name + ".", caller, operation, started);
            return;
        }

        var callContext = services.GetRequiredService<ServiceCallContext>();
        // Set only after every validation step, so a manager never runs with a context that is
        // half filled.
        callContext.Set(caller, actor);

        var manager = services.GetRequiredService(entry.ManagerType);
        object? result;
        try
        {
            // Registration guarantees one parameter and a Task<T> return, which makes this cast
            // and the single-element argument array valid.
            var task = (Task)entry.Method.Invoke(manager, [request])!;
            await task.ConfigureAwait(false);
            // Task<T> is read through reflection because T is known only at runtime from the
            // registry entry.
            result = task.GetType().GetProperty("Result")!.GetValue(task);
        }
        catch (Exception ex)
        {
            // Reflection wraps exceptions thrown synchronously in TargetInvocationException;
            // unwrap it so a domain error thrown before the first await still maps to its own
            // code.
            var cause = ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;
            if (cause is ServiceOperationException domain)
            {
                await WriteErrorAsync(context, domain.Code, domain.Message, caller, operation, started);
                return;
            }
            // A cancellation the client did not cause falls through and is reported as Internal.
            if (cause is OperationCanceledException && context.RequestAborted.IsCancellationRequested)
            {
                return; // The caller disconnected; there is no one to answer.
            }
            _logger.LogError(cause, "Service operation {Operation} failed for caller {Caller} (trace {TraceId}).",
                operation, caller.Name, context.TraceIdentifier);
            await WriteErrorAsync(context, ServiceErrorCode.Internal,
                "The operation failed.", caller, operation, started);
            return;
        }

        // The status is set before writing, and the response has not started yet because no error
        // path reached this point.
        context.Response.StatusCode = StatusCodes.Status200OK;
        try
        {
            await context.Response.WriteAsJsonAsync(result, entry.ResponseType,
                _serializer.Write, context.RequestAborted);
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            // Late disconnect: the state change has already committed and is not
            // rolled back.
            _logger.LogInformation("Service call {Operation} by {Caller} completed after the caller disconnected.",
                operation, caller.Name);
            // No error response is attempted, because the connection is gone and the response may
            // already have started.
            return;
        }
        _logger.LogInformation("Service call {Operation} by {Caller} ({ClientId}) completed in {ElapsedMs} ms.",
            operation, caller.Name, caller.ClientId, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }

    // Any exception outside the deliberate domain carrier, including a host-side
    // resolver or database fault, is mapped to an indeterminate service fault
    // rather than escaping the dispatcher.
    // OperationCanceledException is rethrown only when the caller actually
    // disconnected; an unrelated cancellation path must not masquerade as that.
    private async Task<(T? Value, ServiceOperationException? Failure)> AuthenticateAsync<T>(
        Func<Task<T?>> step, HttpContext context) where T : class
    {
        // Any exception that is not OperationCanceledException is caught whatever the cancellation
        // state; OperationCanceledException escapes only while the request is aborted.
        try
        {
            return (await step(), null);
        }
        catch (ServiceOperationException failure)
        {
            // Deliberate auth failures keep their own code and message, which may then go to the
            // client.
            return (null, failure);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !context.RequestAborted.IsCancellationRequested)
        {
            _logger.LogError(ex, "Service authentication failed unexpectedly (trace {TraceId}).", context.TraceIdentifier);
            // The exception's detail stays in the log; the client gets only a generic retry
            // message.
            return (null, new ServiceOperationException(ServiceErrorCode.ServiceUnavailable,
                "Service authentication is temporarily unavailable. Retry later."));
        }
    }

    private async Task WriteErrorAsync(
        HttpContext context, ServiceErrorCode code, string message,
        ServiceCaller? caller, string? operation, long started,
        List<ServiceFieldError>? errors = null)
    {
        // Receives code/operation/caller/timing, never a credential.
        _logger.LogWarning("Service call {Operation} by {Caller} rejected with {Code} in {ElapsedMs} ms.",
            operation ?? "(unknown)", caller?.Name ?? "(unauthenticated)", code,
            Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        // The error code doubles as the HTTP status code.
        context.Response.StatusCode = (int)code;
        await context.Response.WriteAsJsonAsync(new ServiceErrorResponse
        {
            Code = code,
            Message = message,
            TraceId = context.TraceIdentifier,
            Errors = errors
        }, _serializer.Write, context.RequestAborted);
    }
}
