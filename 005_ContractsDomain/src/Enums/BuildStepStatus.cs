/*
 * An empty enum that names no values; only the zero default exists without a cast.
 */
namespace Contracts.Domain.Enums;

public enum BuildStepStatus
{
}
