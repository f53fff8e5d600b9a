/*
 * Method attribute that keeps the role names it is given, at most once per method.
 */
using System;

namespace App.ServiceInvoker.Attributes;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public class RequireRoleAttribute : Attribute
{
    public string[] Roles { get; }

    /// <summary>
    /// Passing no roles stores an empty array; passing an explicit null stores null.
    /// </summary>
    public RequireRoleAttribute(params string[] roles)
    {
        Roles = roles;
    }
}
