/*
 * An empty enum; without a cast, its only value is zero.
 */
namespace Contracts.Domain.Enums;

public enum ImplementationPhase
{
}
