/*
 * Attaches one description to a class, struct or property; Inherited lets derived types report a
 * base type's description.
 */
namespace Contracts.Domain.Logic;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class SchemaDescriptionAttribute : Attribute
{
    public SchemaDescriptionAttribute(string description)
    {
        Description = description;
    }

    public string Description { get; }
}
