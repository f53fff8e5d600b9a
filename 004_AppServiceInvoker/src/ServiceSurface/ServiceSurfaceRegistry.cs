using System.Reflection;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;

namespace App.ServiceInvoker.ServiceSurface;

// One reachable operation. The metadata the manager attached with
// [RequireServicePermission] is captured once at registration, so the hot path
// never reflects over attributes.
public sealed class ServiceSurfaceEntry
{
    internal ServiceSurfaceEntry(
        Type managerType, MethodInfo method, Type requestType,
        Type responseType, string permission, ActorRequirement actor)
    {
        ManagerType = managerType;
        Method = method;
        RequestType = requestType;
        ResponseType = responseType;
        Permission = permission;
        Actor = actor;
    }

    public Type ManagerType { get; }
    public MethodInfo Method { get; }
    public Type RequestType { get; }
    public Type ResponseType { get; }
    public string Permission { get; }
    public ActorRequirement Actor { get; }
    public string ManagerName => ManagerType.Name;
    public string MethodName => Method.Name;
}

// Snapshot of the callable surface, built once at composition time. Only
// manager types decorated with ServiceOnlyManagerAttribute are accepted, and
// among those only methods decorated with RequireServicePermissionAttribute
// are reachable: the absence of a permission is a startup fault, never an
// implicit grant and never an HTTP 500 surfaced to a caller.
public sealed class ServiceSurfaceRegistry
{
    /// <summary>
    /// Keys are ordinal and case-sensitive, so the names a request sends must match the type and
    /// method names exactly.
    /// </summary>
    private readonly Dictionary<(string Manager, string Method), ServiceSurfaceEntry> _entries;

    private ServiceSurfaceRegistry(Dictionary<(string, string), ServiceSurfaceEntry> entries)
    {
        _entries = entries;
    }

    public IReadOnlyCollection<ServiceSurfaceEntry> Entries => _entries.Values;

    public bool TryGet(string managerName, string methodName, out ServiceSurfaceEntry entry)
        => _entries.TryGetValue((managerName, methodName), out entry!);

    // Whether a manager type participates in the service surface at all.
    public static bool IsServiceOnlyManager(Type type)
    {
        // The walk checks one type at a time with inherit false, so a base class carrying the
        // attribute also qualifies its derived types.
        for (Type? current = type; current is not null; current = current.BaseType)
        {
            if (current.IsDefined(typeof(ServiceOnlyManagerAttribute), inherit: false))
            {
                return true;
            }
        }
        return false;
    }

    // Throws at startup - rather than producing a caller-visible HTTP 500 - when
    // a decorated method lacks a permission, takes other than one request type,
    // or returns a non-Task result.
    public static ServiceSurfaceRegistry Build(params Type[] managerTypes)
    {
        var entries = new Dictionary<(string, string), ServiceSurfaceEntry>();

        foreach (var type in managerTypes)
        {
            // Requiring sealed rules out subclasses that would add methods the scan never sees.
            if (!type.IsClass || type.IsAbstract || !type.IsVisible || !type.IsSealed)
            {
                throw new InvalidOperationException(
                    $"{type.Name}: service managers must be public sealed classes.");
            }
            if (!typeof(IManagerService).IsAssignableFrom(type))
            {
                throw new InvalidOperationException(
                    $"{type.Name}: service managers must implement {nameof(IManagerService)}.");
            }
            if (!IsServiceOnlyManager(type))
            {
                throw new InvalidOperationException(
                    $"{type.Name}: only [ServiceOnlyManager] classes can be on the service surface.");
            }

            // DeclaredOnly skips inherited public methods, and IsSpecialName skips property
            // accessors, so only methods written on the class become operations.
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => !m.IsSpecialName).ToList())
            {
                // Every public method must carry the attribute; a method left undecorated stops
                // startup instead of being silently left off the surface.
                var permission = method.GetCustomAttribute<RequireServicePermissionAttribute>()
                    ?? throw new InvalidOperationException(
                        $"{type.Name}.{method.Name}: every public method needs [RequireServicePermission].");
                if (string.IsNullOrWhiteSpace(permission.Permission))
                {
                    throw new InvalidOperationException(
                        $"{type.Name}.{method.Name}: the permission is empty.");
                }

                var parameters = method.GetParameters();
                // Exactly one parameter is required because the dispatcher always invokes with a
                // one-element argument array.
                if (parameters.Length != 1)
                {
                    throw new InvalidOperationException(
                        $"{type.Name}.{method.Name}: service methods take exactly one request DTO.");
                }
                // A non-generic Task is rejected, so every operation has a response type to
                // serialize.
                if (!method.ReturnType.IsGenericType
                    || method.ReturnType.GetGenericTypeDefinition() != typeof(Task<>))
                {
                    throw new InvalidOperationException(
                        $"{type.Name}.{method.Name}: service methods return Task<TResponse>.");
                }

                // The key uses the short type name, so two managers with the same name in
                // different namespaces collide and startup fails.
                var key = (type.Name, method.Name);
                if (!entries.TryAdd(key, new ServiceSurfaceEntry(
                    type, method, parameters[0].ParameterType,
                    method.ReturnType.GetGenericArguments()[0],
                    permission.Permission, permission.Actor)))
                {
                    throw new InvalidOperationException(
                        $"{type.Name}.{method.Name}: overloads and duplicate manager names are not allowed.");
                }
            }
        }

        return new ServiceSurfaceRegistry(entries);
    }
}
