namespace Contracts.Domain.Enums;

public enum Visibility
{
    /// <summary>Member not explicitly declared in the source (e.g. inherited from a base or default).</summary>
    Unknown,

    /// <summary>
    /// Public has no comment because it maps directly to the C# and TypeScript public keyword.
    /// Unknown, not Public, is the default, because it is member zero. Protected comes before
    /// Private here, which is the reverse of AccessibilityEnum.
    /// </summary>
    Public,

    /// <summary>C# <c>protected</c> — accessible within the declaring type and its subclasses.</summary>
    Protected,

    /// <summary>C# <c>private</c> — accessible only within the declaring type.</summary>
    Private,

    /// <summary>
    /// C# <c>internal</c> or <c>protected internal</c> — in TypeScript surface emission this maps to the
    /// default <b>package-visible</b> token (omitted from emitted signatures), because TS has no
    /// per-directory module export equivalent to C# assembly / namespace boundaries.
    /// </summary>
    InternalOrPackage
}
