/*
 * Six C# accessibility levels; Unknown is the zero default value.
 */
namespace Contracts.Domain.Logic.CSharp;

public enum AccessibilityEnum
{
    Unknown,
    Public,
    Private,
    Internal,
    Protected,
    ProtectedInternal
}
