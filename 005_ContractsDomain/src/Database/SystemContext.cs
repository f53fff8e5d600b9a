/*
 * An empty class that declares no members of its own.
 */
namespace Contracts.Domain.Database;

public class SystemContext
{
}
