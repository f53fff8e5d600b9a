/*
 * Declares an exception that carries only a message, with no error code or inner exception.
 */
namespace App.ServiceInvoker.Reflection;

// A caller-correctable request problem.
public sealed class InvocationRequestException : Exception
{
    public InvocationRequestException(string message) : base(message)
    {
    }
}
