/*
 * Declares no members, so zero is its only value that needs no cast.
 */
namespace Contracts.Domain.Enums;

public enum ArtifactType
{
}
