using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ZensaVex.ServiceTransport.Outbound;

/// <summary>
/// Times credential calls; failures are logged with their duration and rethrown unchanged.
/// </summary>
public static class ServiceCredentialDiagnostics
{
    public static async Task<T> MeasureAsync<T>(ILogger logger, string operation, Func<Task<T>> action)
    {
        var started = Stopwatch.GetTimestamp();
        try
        {
            var result = await action().ConfigureAwait(false);
            logger.LogDebug("{Operation} completed in {ElapsedMs} ms.",
                operation, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            return result;
        }
        catch (Exception exception)
        {
            // Only the exception type is logged; credential messages can carry request details.
            logger.LogWarning("{Operation} failed after {ElapsedMs} ms with {ExceptionType}.",
                operation, Stopwatch.GetElapsedTime(started).TotalMilliseconds, exception.GetType().Name);
            throw;
        }
    }
}
