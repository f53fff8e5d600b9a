/*
 * Method-only marker attribute with no data; it can be applied at most once per method.
 */
using System;

namespace App.ServiceInvoker.Attributes;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public sealed class AllowAnonymousCallAttribute : Attribute
{
}
