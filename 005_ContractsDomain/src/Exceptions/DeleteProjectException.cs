/*
 * An exception built from a message alone, with no further data of its own.
 */
namespace Contracts.Domain.Exceptions;

public class DeleteProjectException : Exception
{
    public DeleteProjectException(string message) : base(message)
    {
    }
}
