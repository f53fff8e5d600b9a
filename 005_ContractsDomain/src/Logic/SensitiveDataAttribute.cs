/*
 * Data-free property marker; only whether a property carries it matters.
 */
namespace Contracts.Domain.Logic;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class SensitiveDataAttribute : Attribute { }
