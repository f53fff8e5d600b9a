using System;

namespace App.ServiceInvoker.Attributes;

/// <summary>
/// Marks a managed service contract as callable exclusively through the managed service surface.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class ServiceOnlyManagerAttribute : Attribute
{
}
