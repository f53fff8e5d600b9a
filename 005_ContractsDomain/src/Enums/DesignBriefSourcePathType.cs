/*
 * Declares no values, so anything other than zero needs a cast.
 */
namespace Contracts.Domain.Enums;

public enum DesignBriefSourcePathType
{
}
