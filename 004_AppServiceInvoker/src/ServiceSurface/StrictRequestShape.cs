/*
 * Checks a JSON request against a CLR type before it is deserialized, collecting field errors
 * instead of throwing. IsStrict lets a type opt in through its Disallow unmapped-member attribute.
 * Validate then starts a recursive Visit at the path "Parameter", which descends through objects
 * and List<T> items and appends to one shared error list. Paths grow as "Parameter.Items[2].Id",
 * using the property's declared name rather than the client's casing.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZensaVex.ServiceTransport.Protocol;

namespace App.ServiceInvoker.ServiceSurface;

// Conservative request-shape checks for service-only parameters. Validation
// rejects malformed input but never synthesizes a value, so a field that was
// omitted - or redundantly supplied as null, which leaves the constructor
// default in place - changes nothing.
public static class StrictRequestShape
{
    public static bool IsStrict(Type type)
        => type.GetCustomAttribute<JsonUnmappedMemberHandlingAttribute>()?.UnmappedMemberHandling
            is JsonUnmappedMemberHandling.Disallow;

    public static bool IsValid(JsonElement value, Type type)
        => Validate(value, type).Count == 0;

    public static List<ServiceFieldError> Validate(JsonElement value, Type type)
    {
        var errors = new List<ServiceFieldError>();
        Visit(value, type, "Parameter", errors);
        return errors;
    }

    private static void Visit(JsonElement value, Type type, string path, List<ServiceFieldError> errors)
    {
        void Error(string code, string message) => errors.Add(new ServiceFieldError { Field = path, Code = code, Message = message });
        // Caps the list at 50: every add is preceded by this check or the one in the member loop,
        // so a very large payload stops early.
        if (errors.Count >= 50) return;
        // Null is refused before the Nullable unwrap below, so even an int? or reference-typed
        // property may not be null.
        if (value.ValueKind == JsonValueKind.Null)
        {
            // The constructor default already means no reassignment, so omit an
            // unchanged field instead of supplying a redundant null.
            Error("NullNotAllowed", "Omit an unchanged field instead of supplying null.");
            return;
        }

        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            if (value.ValueKind != JsonValueKind.Array) { Error("InvalidType", "Expected an array."); return; }
            var index = 0;
            foreach (var item in value.EnumerateArray())
            {
                var nextPath = $"{path}[{index++}]";
                Visit(item, type.GetGenericArguments()[0], nextPath, errors);
            }
            return;
        }
        if (type == typeof(string)) { if (value.ValueKind != JsonValueKind.String) Error("InvalidType", "Expected text."); return; }
        if (type == typeof(Guid))
        {
            if (value.ValueKind != JsonValueKind.String || !value.TryGetGuid(out _))
                Error("InvalidIdentifier", "Expected a UUID.");
            return;
        }
        // Numbers, booleans, enums and other value types reach here unchecked and are left for
        // deserialization to judge.
        if (!type.IsClass) return;
        if (value.ValueKind != JsonValueKind.Object) { Error("InvalidType", "Expected an object."); return; }

        // Only writable public properties count, matched case-insensitively, so a read-only
        // property is reported as unknown.
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite)
            .ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in value.EnumerateObject())
        {
            if (errors.Count >= 50) return;
            if (!properties.TryGetValue(member.Name, out var property))
            {
                // This error carries the enclosing object's path, not the unknown member's name.
                Error("UnknownField", "The object contains an unsupported field.");
                continue;
            }
            // The set is case-insensitive, so "id" followed by "Id" is a duplicate; unknown
            // members are reported before this check is reached.
            if (!seen.Add(member.Name))
            {
                errors.Add(new ServiceFieldError { Field = path + "." + property.Name, Code = "DuplicateField", Message = "Supply this field once." });
                continue;
            }
            Visit(member.Value, property.PropertyType, path + "." + property.Name, errors);
        }
    }
}
