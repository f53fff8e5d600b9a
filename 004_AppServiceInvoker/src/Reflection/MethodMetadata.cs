/*
 * Pairs a reflected method with four nullable attribute slots; the class only stores these values
 * and performs no lookup of its own.
 */
using System.Reflection;
using App.ServiceInvoker.Attributes;

namespace App.ServiceInvoker.Reflection;

public class MethodMetadata
{
    public MethodInfo MethodInfo { get; set; } = default!;
    public RequireAuthenticatedAttribute? RequireAuthenticated { get; set; }
    public RequireRoleAttribute? RequireRole { get; set; }
    public InternalOnlyAttribute? InternalOnly { get; set; }
    public AllowAnonymousCallAttribute? AllowAnonymousCall { get; set; }
}
