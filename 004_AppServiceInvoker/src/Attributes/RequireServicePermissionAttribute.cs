using System;

namespace App.ServiceInvoker.Attributes;

/// <summary>
/// The service boundary's declarative authorization gate: requires that the given actor carries the
/// named permission.
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
public sealed class RequireServicePermissionAttribute : Attribute
{
    /// <summary>
    /// Stored as given, without checking format or null. Inherited = false means an override must
    /// carry its own gate.
    /// </summary>
    public RequireServicePermissionAttribute(string permission)
    {
        Permission = permission;
    }

    /// <summary>The permission the actor must carry ("domain:action").</summary>
    public string Permission { get; }

    /// <summary>
    /// Whether an actor is required. <see cref="ActorRequirement.Required"/> is the default.
    /// </summary>
    public ActorRequirement Actor { get; set; } = ActorRequirement.Required;
}

/// <summary>Whether a service-permission gate applies to a call with or without an actor.</summary>
public enum ActorRequirement
{
    /// <summary>A missing actor is a rejection.</summary>
    Required,

    /// <summary>The method requires no actor.</summary>
    None,
}
