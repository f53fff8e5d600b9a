using ZensaVex.ServiceTransport.Protocol;

namespace App.ServiceInvoker.ServiceSurface;

// Raised by a service manager to fail a call with a specific contract code.
// The message is returned to the caller verbatim, so never let internal detail
// or another tenant's data into it; infrastructure faults should be left as
// ordinary exceptions so the dispatcher maps them to Internal without leaking.
public sealed class ServiceOperationException : Exception
{
    /// <summary>
    /// The code chooses the HTTP status, because the dispatcher writes it straight into the
    /// response.
    /// </summary>
    public ServiceOperationException(ServiceErrorCode code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// This code is cast to int for the HTTP status, so each value must be a valid status code.
    /// </summary>
    public ServiceErrorCode Code { get; }
}
