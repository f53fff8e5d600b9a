using System.Text;
using Contracts.Domain.Logic.CSharp;

namespace App.Local.Engines;

/// <summary>
/// Writes the front end's TypeScript API layer from the back end's C#: Enums.ts (string enums,
/// matching the JSON enum names), AppDtos.ts (one interface per public DTO class, property names
/// as declared) and one &lt;X&gt;Manager.ts per manager (a client object whose methods POST
/// {ManagerName, MethodName, Parameters} to the service's /api/invoke).
/// </summary>
public class CodeGenEngine
{
    private const string Header = "// Generated from the C# back end. Do not edit: changes are overwritten on the next generation.";

    private static readonly HashSet<string> StringTypes = new(StringComparer.Ordinal)
    {
        "string", "char", "Guid", "DateTime", "DateTimeOffset", "DateOnly", "TimeOnly", "TimeSpan", "Uri", "Version"
    };

    private static readonly HashSet<string> NumberTypes = new(StringComparer.Ordinal)
    {
        "byte", "sbyte", "short", "ushort", "int", "uint", "long", "ulong", "float", "double", "decimal", "Half", "BigInteger"
    };

    private static readonly HashSet<string> AnyTypes = new(StringComparer.Ordinal)
    {
        "object", "dynamic", "JsonElement", "JsonNode", "JsonObject", "JsonArray", "JsonDocument"
    };

    private static readonly HashSet<string> ListTypes = new(StringComparer.Ordinal)
    {
        "List", "IList", "IEnumerable", "ICollection", "IReadOnlyList", "IReadOnlyCollection", "HashSet", "ISet",
        "IReadOnlySet", "SortedSet", "Collection", "ObservableCollection", "ImmutableArray", "ImmutableList", "Queue", "Stack"
    };

    private static readonly HashSet<string> DictionaryTypes = new(StringComparer.Ordinal)
    {
        "Dictionary", "IDictionary", "IReadOnlyDictionary", "SortedDictionary", "ConcurrentDictionary", "ImmutableDictionary"
    };

    public string BuildEnumsFile(List<CSharpFile> domainFiles)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Header);
        foreach (var e in domainFiles.SelectMany(f => f.Enums)
                     .Where(e => e.Accessibility == AccessibilityEnum.Public)
                     .GroupBy(e => e.Name).Select(g => g.First())
                     .OrderBy(e => e.Name, StringComparer.Ordinal))
        {
            sb.AppendLine();
            sb.AppendLine($"export enum {e.Name} {{");
            foreach (var member in e.Members)
                sb.AppendLine($"  {member.Name} = \"{member.Name}\",");
            sb.AppendLine("}");
        }
        return sb.ToString();
    }

    public string BuildDtosFile(List<CSharpFile> dtoFiles, HashSet<string> enumNames)
    {
        var classes = dtoFiles.SelectMany(f => f.Classes)
            .Where(c => c.Accessibility == AccessibilityEnum.Public && !c.IsStatic)
            .GroupBy(c => c.Name).Select(g => g.First())
            .OrderBy(c => c.Name, StringComparer.Ordinal)
            .ToList();
        var mapper = new TypeMapper(enumNames, classes.Select(c => c.Name).ToHashSet(StringComparer.Ordinal), dtoPrefix: string.Empty);

        var body = new StringBuilder();
        foreach (var cls in classes)
        {
            body.AppendLine();
            var generic = cls.TypeParameters.Count > 0 ? "<" + string.Join(", ", cls.TypeParameters) + ">" : string.Empty;
            var extends = cls.BaseTypeName is not null && mapper.IsKnownClass(cls.BaseTypeName) ? $" extends {cls.BaseTypeName}" : string.Empty;
            body.AppendLine($"export interface {cls.Name}{generic}{extends} {{");
            foreach (var property in cls.Properties.Where(p => p.Accessibility == AccessibilityEnum.Public && !p.IsStatic))
                body.AppendLine($"  {property.Name}: {mapper.Map(property.Type)};");
            body.AppendLine("}");
        }

        var sb = new StringBuilder();
        sb.AppendLine(Header);
        if (mapper.UsedEnums.Count > 0)
            sb.AppendLine($"import {{ {string.Join(", ", mapper.UsedEnums.OrderBy(n => n, StringComparer.Ordinal))} }} from \"./Enums\";");
        sb.Append(body);
        return sb.ToString();
    }

    public string BuildManagerForClass(CSharpClass cls, string serviceName)
    {
        var mapper = new TypeMapper(enumNames: null, knownClasses: null, dtoPrefix: "Dtos.");
        var methods = cls.Methods
            .Where(m => m.Accessibility == AccessibilityEnum.Public && !m.IsStatic)
            .Where(m => !m.Attributes.Any(a => a is "InternalOnlyAttribute" or "InternalOnly"))
            .ToList();

        var body = new StringBuilder();
        body.AppendLine($"export const {cls.Name} = {{");
        foreach (var method in methods)
        {
            // A CancellationToken is supplied by the host, never sent by the client.
            var sent = method.Parameters.Where(p => p.Type.Name != "CancellationToken").ToList();
            var parameters = string.Join(", ", sent.Select(p =>
                $"{SafeIdentifier(p.Name)}{(p.HasDefaultValue ? "?" : string.Empty)}: {mapper.Map(p.Type)}"));
            var arguments = string.Join(", ", sent.Select(p => SafeIdentifier(p.Name)));
            var (kind, resultType) = UnwrapReturn(method.ReturnType);
            var result = mapper.Map(resultType);
            var name = ToCamelCase(method.Name);

            if (kind == ReturnKind.Stream)
            {
                body.AppendLine($"  {name}({parameters}): AsyncGenerator<{result}> {{");
                body.AppendLine($"    return invokeStream<{result}>(\"{method.Name}\", [{arguments}]);");
            }
            else
            {
                body.AppendLine($"  {name}({parameters}): Promise<{result}> {{");
                body.AppendLine($"    return invoke<{result}>(\"{method.Name}\", [{arguments}]);");
            }
            body.AppendLine("  },");
        }
        body.AppendLine("};");

        var envName = "VITE_" + new string(serviceName.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray()) + "_URL";
        var sb = new StringBuilder();
        sb.AppendLine(Header);
        sb.AppendLine($"// Service: {serviceName}. Manager: {cls.Name}.");
        if (mapper.UsedDtos)
            sb.AppendLine("import type * as Dtos from \"./AppDtos\";");
        if (mapper.UsedEnums.Count > 0)
            sb.AppendLine($"import {{ {string.Join(", ", mapper.UsedEnums.OrderBy(n => n, StringComparer.Ordinal))} }} from \"./Enums\";");
        sb.AppendLine();
        sb.AppendLine("const env = (import.meta as unknown as { env?: Record<string, string | undefined> }).env ?? {};");
        var urlSource = envName == "VITE_API_URL" ? "env.VITE_API_URL" : $"env.{envName} ?? env.VITE_API_URL";
        sb.AppendLine($"const baseUrl = ({urlSource} ?? \"\").replace(/\\/$/, \"\");");
        sb.AppendLine();
        sb.AppendLine("async function post(methodName: string, parameters: unknown[]): Promise<Response> {");
        sb.AppendLine("  const headers: Record<string, string> = { \"Content-Type\": \"application/json\" };");
        sb.AppendLine("  const token = typeof localStorage !== \"undefined\" ? localStorage.getItem(\"authToken\") : null;");
        sb.AppendLine("  if (token) headers.Authorization = `Bearer ${token}`;");
        sb.AppendLine("  const response = await fetch(`${baseUrl}/api/invoke`, {");
        sb.AppendLine("    method: \"POST\",");
        sb.AppendLine("    headers,");
        sb.AppendLine($"    body: JSON.stringify({{ ManagerName: \"{cls.Name}\", MethodName: methodName, Parameters: parameters }}),");
        sb.AppendLine("  });");
        sb.AppendLine("  if (!response.ok) {");
        sb.AppendLine("    const text = await response.text();");
        sb.AppendLine("    throw new Error(text.startsWith(\"ERROR:\") ? text.slice(6).trim() : text || response.statusText);");
        sb.AppendLine("  }");
        sb.AppendLine("  return response;");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("async function invoke<T>(methodName: string, parameters: unknown[]): Promise<T> {");
        sb.AppendLine("  const text = await (await post(methodName, parameters)).text();");
        sb.AppendLine("  return (text ? JSON.parse(text) : undefined) as T;");
        sb.AppendLine("}");
        if (methods.Any(m => UnwrapReturn(m.ReturnType).Kind == ReturnKind.Stream))
        {
            sb.AppendLine();
            sb.AppendLine("async function* invokeStream<T>(methodName: string, parameters: unknown[]): AsyncGenerator<T> {");
            sb.AppendLine("  const response = await post(methodName, parameters);");
            sb.AppendLine("  const reader = response.body!.getReader();");
            sb.AppendLine("  const decoder = new TextDecoder();");
            sb.AppendLine("  let buffer = \"\";");
            sb.AppendLine("  for (;;) {");
            sb.AppendLine("    const { done, value } = await reader.read();");
            sb.AppendLine("    buffer += decoder.decode(value, { stream: !done });");
            sb.AppendLine("    let newline: number;");
            sb.AppendLine("    while ((newline = buffer.indexOf(\"\\n\")) >= 0) {");
            sb.AppendLine("      const line = buffer.slice(0, newline).trim();");
            sb.AppendLine("      buffer = buffer.slice(newline + 1);");
            sb.AppendLine("      if (!line) continue;");
            sb.AppendLine("      if (line.startsWith(\"ERROR:\")) throw new Error(line.slice(6).trim());");
            sb.AppendLine("      yield JSON.parse(line) as T;");
            sb.AppendLine("    }");
            sb.AppendLine("    if (done) break;");
            sb.AppendLine("  }");
            sb.AppendLine("  const rest = buffer.trim();");
            sb.AppendLine("  if (rest.startsWith(\"ERROR:\")) throw new Error(rest.slice(6).trim());");
            sb.AppendLine("  if (rest) yield JSON.parse(rest) as T;");
            sb.AppendLine("}");
        }
        sb.AppendLine();
        sb.Append(body);
        return sb.ToString();
    }

    private enum ReturnKind { Value, Stream }

    private static (ReturnKind Kind, CSharpTypeRef Type) UnwrapReturn(CSharpTypeRef type)
    {
        if (type.Name is "Task" or "ValueTask")
            return (ReturnKind.Value, type.TypeArguments.Count == 1 ? type.TypeArguments[0] : new CSharpTypeRef { Name = "void" });
        if (type.Name == "IAsyncEnumerable" && type.TypeArguments.Count == 1)
            return (ReturnKind.Stream, type.TypeArguments[0]);
        return (ReturnKind.Value, type);
    }

    private static string ToCamelCase(string name) =>
        string.IsNullOrEmpty(name) ? name : char.ToLowerInvariant(name[0]) + name[1..];

    private static readonly HashSet<string> ReservedWords = new(StringComparer.Ordinal)
    {
        "break", "case", "catch", "class", "const", "continue", "debugger", "default", "delete", "do", "else", "enum",
        "export", "extends", "false", "finally", "for", "function", "if", "import", "in", "instanceof", "new", "null",
        "return", "super", "switch", "this", "throw", "true", "try", "typeof", "var", "void", "while", "with", "let", "yield"
    };

    private static string SafeIdentifier(string name) => ReservedWords.Contains(name) ? name + "_" : name;

    /// <summary>
    /// Maps C# types to TypeScript. With knownClasses set (the DTO file), only those classes keep
    /// their name and anything else unknown becomes any; without it (manager files), every
    /// non-enum class name is taken to be a DTO and written as Dtos.Name.
    /// </summary>
    private sealed class TypeMapper
    {
        private readonly HashSet<string>? _enumNames;
        private readonly HashSet<string>? _knownClasses;
        private readonly string _dtoPrefix;

        public TypeMapper(HashSet<string>? enumNames, HashSet<string>? knownClasses, string dtoPrefix)
        {
            _enumNames = enumNames;
            _knownClasses = knownClasses;
            _dtoPrefix = dtoPrefix;
        }

        public HashSet<string> UsedEnums { get; } = new(StringComparer.Ordinal);
        public bool UsedDtos { get; private set; }

        public bool IsKnownClass(string name) => _knownClasses?.Contains(name) ?? true;

        public string Map(CSharpTypeRef type)
        {
            var mapped = MapCore(type);
            return type.IsNullable && mapped != "any" ? $"{mapped} | null" : mapped;
        }

        private string MapCore(CSharpTypeRef type)
        {
            if (type.IsArray)
            {
                var element = type.TypeArguments.FirstOrDefault();
                if (element is null) return "any[]";
                // byte[] is written by System.Text.Json as a base64 string.
                if (element.Name == "byte") return "string";
                return Wrap(Map(element)) + "[]";
            }

            if (type.IsTypeParameter) return type.Name;
            if (type.IsEnum || (_enumNames?.Contains(type.Name) ?? false))
            {
                UsedEnums.Add(type.Name);
                return type.Name;
            }

            if (StringTypes.Contains(type.Name)) return "string";
            if (NumberTypes.Contains(type.Name)) return "number";
            if (type.Name == "bool") return "boolean";
            if (type.Name == "void") return "void";
            if (AnyTypes.Contains(type.Name)) return "any";
            if (type.Name is "Task" or "ValueTask")
                return type.TypeArguments.Count == 1 ? Map(type.TypeArguments[0]) : "void";

            if (ListTypes.Contains(type.Name) || type.Name == "IAsyncEnumerable")
                return type.TypeArguments.Count == 1 ? Wrap(Map(type.TypeArguments[0])) + "[]" : "any[]";

            if (DictionaryTypes.Contains(type.Name))
                return type.TypeArguments.Count == 2 ? $"Record<string, {Map(type.TypeArguments[1])}>" : "Record<string, any>";

            if (type.Name is "KeyValuePair" && type.TypeArguments.Count == 2)
                return $"{{ Key: {Map(type.TypeArguments[0])}; Value: {Map(type.TypeArguments[1])} }}";

            if (_knownClasses is not null && !_knownClasses.Contains(type.Name))
                return "any";
            if (_knownClasses is null && (string.IsNullOrEmpty(type.Name) || type.Name.Contains('<') || type.Name == "Array"))
                return "any";

            if (_knownClasses is null) UsedDtos = true;
            var generic = type.TypeArguments.Count > 0 ? "<" + string.Join(", ", type.TypeArguments.Select(Map)) + ">" : string.Empty;
            return _dtoPrefix + type.Name + generic;
        }

        private static string Wrap(string tsType) => tsType.Contains(' ') ? $"({tsType})" : tsType;
    }
}
