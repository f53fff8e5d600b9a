/*
 * An empty enum whose only value without a cast is zero.
 */
namespace Contracts.Domain.Enums;

public enum DiffOperation
{
}
