/*
 * Builds a lookup of the public instance methods on the given manager types, keyed by
 * "TypeName.MethodName", when it is constructed. Each request then runs in order: the JSON body is
 * read, the method is found, access is checked through the request's IAuthHandler, positional
 * parameters are bound, the manager is resolved from the request's services and the method is
 * invoked. The result goes back as one JSON body, as an empty 200 for Task or void, or as
 * newline-delimited JSON for IAsyncEnumerable returns. Any exception becomes an error response
 * through ServiceInvocationErrors. Afterwards the call is redacted and logged through
 * IInsightsLogger unless the method or the request opts out.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using App.ServiceInvoker.Logging;
using App.ServiceInvoker.Reflection;
using Contracts.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace App.ServiceInvoker.Endpoints;

/// <summary>
/// Serves POST /api/invoke for the app's own front end: {ManagerName, MethodName, Parameters[]} calls a public
/// method of a registered manager, with parameters bound by position. The twin of the cloud's invoke route.
/// </summary>
public sealed class LocalInvoker
{
    /// <summary>
    /// A request that sends this header with the value "true", in any letter case, is left out of
    /// the invocation log.
    /// </summary>
    public const string LogSkipHeader = "X-RIDE-LOG-SKIP";

    /// <summary>
    /// Holds, for each method, the type to resolve from request services, the method with its
    /// access attributes, and whether logging is skipped.
    /// </summary>
    private sealed record Entry(Type ManagerType, MethodMetadata Metadata, bool SkipLogging);

    /// <summary>
    /// Keys are compared ordinally and case-sensitively, so a request must give the type's simple
    /// name and the method name exactly, e.g. "Foo.Bar".
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Uses the host's minimal-API JSON settings, so request bodies, parameters and responses share
    /// its naming and converters.
    /// </summary>
    private readonly JsonSerializerOptions _json;
    private readonly ILogger<LocalInvoker> _logger;

    public LocalInvoker(IEnumerable<Type> managerTypes, IOptions<JsonOptions> jsonOptions, ILogger<LocalInvoker> logger)
    {
        _json = jsonOptions.Value.SerializerOptions;
        _logger = logger;
        foreach (var type in managerTypes)
        {
            // DeclaredOnly excludes inherited members, including those of object, so only methods
            // written on the manager type itself can be called.
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // Property and event accessors and operators are special-name methods, and none of
                // them are exposed.
                if (method.IsSpecialName)
                    continue;
                // Access attributes are read once here; a null property means the method lacks
                // that attribute.
                var metadata = new MethodMetadata
                {
                    MethodInfo = method,
                    RequireAuthenticated = method.GetCustomAttribute<RequireAuthenticatedAttribute>(),
                    RequireRole = method.GetCustomAttribute<RequireRoleAttribute>(),
                    InternalOnly = method.GetCustomAttribute<InternalOnlyAttribute>(),
                    AllowAnonymousCall = method.GetCustomAttribute<AllowAnonymousCallAttribute>(),
                };
                // TryAdd keeps the first method registered under a key, so overloads of a name, or
                // equal type names across managers, yield a single entry.
                _entries.TryAdd(type.Name + "." + method.Name,
                    new Entry(type, metadata, method.IsDefined(typeof(SkipInvocationLoggingAttribute))));
            }
        }
    }

    public async Task HandleAsync(HttpContext context)
    {
        var stopwatch = Stopwatch.StartNew();
        var traceId = context.TraceIdentifier;
        // These are declared outside the try block so the logging step can see how far the request
        // got, even after a failure.
        ServiceInvocationRequestDto? request = null;
        Entry? entry = null;
        string? responseJson = null;
        object?[]? arguments = null;
        try
        {
            request = await ReadRequestAsync(context);
            // InternalOnly methods get the same "unknown" error as missing ones, so this route
            // cannot tell them apart.
            if (!_entries.TryGetValue(request.ManagerName + "." + request.MethodName, out entry)
                || entry.Metadata.InternalOnly is not null)
                throw new InvocationRequestException("Unknown manager or method.");

            // Both calls run before binding and invocation, so a call that is rejected never
            // reaches the manager; anything they throw goes to the catch below.
            var auth = context.RequestServices.GetRequiredService<IAuthHandler>();
            auth.ParseToken(context.Request);
            auth.ValidateAccess(entry.Metadata);

            var method = entry.Metadata.MethodInfo;
            // A null Parameters array is treated as empty, and the request's abort token fills
            // every CancellationToken parameter.
            arguments = BindArguments(method, request.Parameters ?? [], context.RequestAborted);
            // Resolved per request from the request services, so the manager lives as long as the
            // host's registration says.
            var manager = context.RequestServices.GetRequiredService(entry.ManagerType);
            // Reflection wraps exceptions thrown inside the method in TargetInvocationException;
            // Unwrap removes that layer in the catch.
            var returned = method.Invoke(manager, arguments);

            // StreamAsync is generic, so it is closed over the item type by reflection and then
            // awaited. Because it handles its own errors, a streamed call leaves responseJson null
            // and is logged without a body.
            var itemType = AsyncEnumerableItemType(method.ReturnType);
            if (itemType is not null)
            {
                await (Task)typeof(LocalInvoker).GetMethod(nameof(StreamAsync), BindingFlags.NonPublic | BindingFlags.Instance)!
                    .MakeGenericMethod(itemType).Invoke(this, [returned, context])!;
            }
            else
            {
                object? result = null;
                // Once the Task is awaited, Task<T> yields its value through the Result property,
                // while a plain Task gives null.
                if (returned is Task task)
                {
                    await task;
                    result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result")!.GetValue(task) : null;
                }
                else
                {
                    result = returned;
                }

                // Task and void methods write no body, only status 200.
                if (method.ReturnType == typeof(Task) || method.ReturnType == typeof(void))
                {
                    context.Response.StatusCode = StatusCodes.Status200OK;
                }
                else
                {
                    // Serialized against the declared type, with Task<T> unwrapped to T, and not
                    // against the runtime type. The text is kept in responseJson for the log.
                    responseJson = JsonSerializer.Serialize(result, method.ReturnType.IsGenericType ? method.ReturnType.GetGenericArguments()[0] : method.ReturnType, _json);
                    context.Response.ContentType = "application/json; charset=utf-8";
                    await context.Response.WriteAsync(responseJson);
                }
            }
        }
        catch (Exception ex)
        {
            // Failures from reading, lookup, access checks, binding or the method itself all end
            // here. Unwrap strips the reflection wrapper first.
            await ServiceInvocationErrors.ToResult(Unwrap(ex), traceId, _logger).ExecuteAsync(context);
        }

        // Logging runs whenever the lookup produced an entry, so failed calls to known names are
        // logged too, and request is always set by then.
        if (entry is not null && !entry.SkipLogging
            && !string.Equals(context.Request.Headers[LogSkipHeader], "true", StringComparison.OrdinalIgnoreCase))
        {
            // Runs after the response is written; DurationMs uses the elapsed time captured at
            // this call.
            await LogAsync(context, request!, arguments, responseJson, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// A body of JSON null gives the "empty" message, and anything that fails to parse gives the
    /// "not valid JSON" message without the parser's details.
    /// </summary>
    private async Task<ServiceInvocationRequestDto> ReadRequestAsync(HttpContext context)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<ServiceInvocationRequestDto>(context.Request.Body, _json, context.RequestAborted)
                   ?? throw new InvocationRequestException("The request body is empty.");
        }
        catch (JsonException)
        {
            throw new InvocationRequestException("The request body is not valid JSON.");
        }
    }

    /// <summary>
    /// Walks the declared parameters in order and takes request values with a separate counter that
    /// skips CancellationToken slots. For M(string a, CancellationToken ct, int b = 5) with ["x"],
    /// a is "x", ct is the abort token and b falls back to 5. With ["x", 1, 2] one value is left
    /// over and the call fails with "Too many parameters".
    /// </summary>
    private object?[] BindArguments(MethodInfo method, object[] parameters, CancellationToken aborted)
    {
        var declared = method.GetParameters();
        var arguments = new object?[declared.Length];
        var position = 0;
        for (var i = 0; i < declared.Length; i++)
        {
            var parameter = declared[i];
            if (parameter.ParameterType == typeof(CancellationToken))
            {
                arguments[i] = aborted;
                continue;
            }

            if (position < parameters.Length)
            {
                var value = parameters[position++];
                try
                {
                    // Values read from the body arrive as JsonElement and are converted to the
                    // parameter's type; any other value is passed through unchanged.
                    arguments[i] = value is JsonElement element
                        ? element.Deserialize(parameter.ParameterType, _json)
                        : value;
                }
                catch (JsonException)
                {
                    throw new InvocationRequestException("A parameter could not be read.");
                }
            }
            else if (parameter.HasDefaultValue)
            {
                arguments[i] = parameter.DefaultValue;
            }
            else
            {
                throw new InvocationRequestException("A parameter is missing.");
            }
        }

        if (position < parameters.Length)
            throw new InvocationRequestException("Too many parameters.");
        return arguments;
    }

    /// <summary>
    /// Only a declared return type of exactly IAsyncEnumerable&lt;T&gt; is streamed; every other
    /// type takes the single-body path.
    /// </summary>
    private static Type? AsyncEnumerableItemType(Type type) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IAsyncEnumerable<>)
            ? type.GetGenericArguments()[0]
            : null;

    /// <summary>
    /// One JSON item per line, flushed as it comes; a failure after the first line ends the stream with an ERROR line.
    /// </summary>
    private async Task StreamAsync<T>(IAsyncEnumerable<T> items, HttpContext context)
    {
        // The content type is set only when the first item arrives, so a failure before it can
        // still become a normal error response. An empty sequence ends with status 200 and no
        // body.
        var started = false;
        try
        {
            // WithCancellation hands the abort token to the enumerator, so a client disconnect
            // stops the producer.
            await foreach (var item in items.WithCancellation(context.RequestAborted))
            {
                if (!started)
                {
                    context.Response.ContentType = "application/x-ndjson; charset=utf-8";
                    started = true;
                }

                // Each line is flushed immediately, so the client receives items as they are
                // produced rather than all at the end.
                await context.Response.WriteAsync(JsonSerializer.Serialize(item, _json) + "\n");
                await context.Response.Body.FlushAsync();
            }
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            // The caller left; the stream ends quietly.
        }
        catch (Exception ex) when (started)
        {
            // Headers and earlier lines are already sent, so the error can only be appended as a
            // final line.
            await context.Response.WriteAsync(ServiceInvocationErrors.StreamErrorLine(ex) + "\n");
        }
        catch (Exception ex)
        {
            // Nothing has been written yet, so a full failure response can still replace the
            // stream.
            await ServiceInvocationErrors.WriteStreamFailureAsync(context.Response, ex, context.TraceIdentifier, _logger);
        }
    }

    /// <summary>
    /// ParameterJson holds the bound arguments without CancellationTokens when binding finished,
    /// and otherwise the raw request parameters. They are serialized with the redactor's logging
    /// options, and the whole record then passes through Scrub. Any failure is only logged as a
    /// warning, so logging never alters the response.
    /// </summary>
    private async Task LogAsync(HttpContext context, ServiceInvocationRequestDto request, object?[]? arguments, string? responseJson, TimeSpan elapsed)
    {
        try
        {
            var logging = InvocationLogRedactor.GetLoggingOptions(_json);
            var record = new LogInvocationRequestDto
            {
                ManagerName = request.ManagerName,
                MethodName = request.MethodName,
                RequestHeaders = context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()),
                ParameterJson = JsonSerializer.Serialize(arguments?.Where(a => a is not CancellationToken) ?? request.Parameters.AsEnumerable(), logging),
                ResponseBodyJson = responseJson,
                StatusCode = context.Response.StatusCode,
                DurationMs = (long)elapsed.TotalMilliseconds,
            };
            InvocationLogRedactor.Scrub(record);
            await context.RequestServices.GetRequiredService<IInsightsLogger>().LogInvocation(record);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Invocation log was not written.");
        }
    }

    /// <summary>
    /// Strips only a TargetInvocationException that has an inner exception; every other exception
    /// passes through unchanged.
    /// </summary>
    private static Exception Unwrap(Exception exception) =>
        exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;
}
