/*
 * Lists no error types, so every value other than zero needs a cast.
 */
namespace Contracts.Domain.Enums;

public enum ChatErrorType
{
}
