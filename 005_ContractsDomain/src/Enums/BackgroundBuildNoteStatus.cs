/*
 * An empty enum; without a cast, its default of zero is the only value.
 */
namespace Contracts.Domain.Enums;

public enum BackgroundBuildNoteStatus
{
}
