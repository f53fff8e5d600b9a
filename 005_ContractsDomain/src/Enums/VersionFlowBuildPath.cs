/*
 * Version flow build paths; None is the zero default value.
 */
namespace Contracts.Domain.Enums;

public enum VersionFlowBuildPath
{
    None,
    BuildItYourself,
    BuildItForMe
}
