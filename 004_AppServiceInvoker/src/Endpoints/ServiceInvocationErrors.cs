using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using App.ServiceInvoker.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace App.ServiceInvoker.Endpoints;

/// <summary>
/// Converts invocation failures into stable, client-safe outcomes. The full exception goes through
/// ILogger; the client sees a message that names the outcome without echoing caller input or method
/// names; a <see cref="UserFacingException"/>'s own message is passed through as a conflict reply.
/// The trace id travels with the problem replies so an operator can still find the details.
/// </summary>
internal static class ServiceInvocationErrors
{
    /// <summary>
    /// Fixed text, so caller input and method names never reach the client.
    /// </summary>
    internal const string InvalidRequestMessage = "The invocation request is invalid.";

    internal const string UnexpectedFailureMessage = "The request could not be completed. Try again.";

    internal static IResult ToResult(Exception exception, string traceId, ILogger logger)
    {
        // Unwrapped first, so a target exception raised through reflection is classified the same
        // as one thrown directly.
        exception = Unwrap(exception);

        // Checked before everything else. It gives a bodyless 401 and is not logged.
        if (exception is UnauthorizedAccessException)
        {
            return Results.Unauthorized();
        }

        // Tested before the invalid-request check, so a user-facing message wins when both could
        // apply. The reply is plain text with no trace id.
        if (TryGetUserFacingMessage(exception, out string message))
        {
            return Results.Text(ErrorLine(message), "text/plain", Encoding.UTF8, statusCode: StatusCodes.Status409Conflict);
        }

        if (IsInvalidRequest(exception))
        {
            return Results.Problem(
                InvalidRequestMessage,
                statusCode: StatusCodes.Status400BadRequest,
                extensions: new Dictionary<string, object?> { ["traceId"] = traceId });
        }

        // Only unexpected failures are logged; the 401, 409 and 400 paths return before this
        // point.
        logger.LogError(exception, "Service invocation failed. TraceId: {TraceId}", traceId);

        return Results.Problem(
            UnexpectedFailureMessage,
            statusCode: StatusCodes.Status500InternalServerError,
            extensions: new Dictionary<string, object?> { ["traceId"] = traceId });
    }

    /// <summary>
    /// Failure before any of the stream has been written: sets the status, logs unexpected failures
    /// with the trace id and writes a single ERROR line.
    /// </summary>
    internal static async System.Threading.Tasks.Task WriteStreamFailureAsync(
        HttpResponse response,
        Exception exception,
        string traceId,
        ILogger logger)
    {
        exception = Unwrap(exception);

        // The status is set before any body is written, because it cannot change once the response
        // has started.
        response.StatusCode = StatusFor(exception);

        // StatusFor gives 500 only for unexpected failures, so 409 and 400 are not logged.
        if (response.StatusCode == StatusCodes.Status500InternalServerError)
        {
            logger.LogError(exception, "Service stream failed before it started. TraceId: {TraceId}", traceId);
        }

        response.ContentType = "text/plain";

        await response.WriteAsync(StreamErrorLine(exception) + "\n");
    }

    /// <summary>
    /// Multi-line user text is flattened so it cannot forge trailing ERROR rows.
    /// </summary>
    internal static string StreamErrorLine(Exception exception) =>
        ErrorLine(PublicMessage(exception).ReplaceLineEndings(" "));

    /// <summary>
    /// Maps a failure to its HTTP status.
    /// </summary>
    internal static int StatusFor(Exception exception)
    {
        // Uses the same order as ToResult: user-facing gives 409, an invalid request gives 400,
        // anything else gives 500.
        exception = Unwrap(exception);

        if (TryGetUserFacingMessage(exception, out string _))
        {
            return StatusCodes.Status409Conflict;
        }

        return IsInvalidRequest(exception)
            ? StatusCodes.Status400BadRequest
            : StatusCodes.Status500InternalServerError;
    }

    /// <summary>
    /// The sanitized body text before the trace is attached.
    /// </summary>
    internal static string PublicMessage(Exception exception)
    {
        exception = Unwrap(exception);

        if (TryGetUserFacingMessage(exception, out string message))
        {
            return message;
        }

        return IsInvalidRequest(exception) ? InvalidRequestMessage : UnexpectedFailureMessage;
    }

    private static string ErrorLine(string message) => "ERROR: " + message;

    private static bool IsInvalidRequest(Exception exception) =>
        exception is InvocationRequestException or ArgumentException;

    /// <summary>
    /// A user-facing exception carries text meant for the caller to read. Empty text is no message:
    /// it falls through to the sanitized paths rather than raising the conflict reply with nothing
    /// in it.
    /// </summary>
    private static bool TryGetUserFacingMessage(Exception exception, out string message)
    {
        // Trimmed, so a whitespace-only message counts as empty and falls through.
        message = exception is UserFacingException ? exception.Message.Trim() : string.Empty;

        return message.Length > 0;
    }

    /// <summary>
    /// Reflection invocation wraps a target's exception in <see cref="TargetInvocationException"/>;
    /// unwrapping restores the original cause.
    /// </summary>
    private static Exception Unwrap(Exception exception)
    {
        // Loops because wrappers can nest. It stops at a wrapper with no inner exception.
        while (exception is TargetInvocationException { InnerException: { } inner })
        {
            exception = inner;
        }

        return exception;
    }
}
