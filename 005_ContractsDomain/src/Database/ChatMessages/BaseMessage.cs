/*
 * Common base of AIMessage and ErrorMessage; it adds no members of its own.
 */
namespace Contracts.Domain.Database.ChatMessages;

public class BaseMessage
{
}
