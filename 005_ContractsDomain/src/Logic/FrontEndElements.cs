/*
 * Defines the serializable parts of a parsed code model: classes with their methods, properties
 * and parameters, enums, architectural roles that each wrap one Class with a summary, and
 * front-end files. Enum-typed fields are written to JSON as names rather than numbers through
 * JsonStringEnumConverter. ArchitectureModel keeps these types in its lists and reads their names
 * and summaries when building its overview.
 */
using System.Text.Json.Serialization;
using Contracts.Domain.Database;

namespace Contracts.Domain.Logic;

/// <summary>
/// The only role with a Kind; ArchitectureModel leaves out contracts whose Kind is Dto.
/// </summary>
public class Contract
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Enums.ContractKind Kind { get; set; }
    public Class Class { get; set; } = null!;
    public string? Summary { get; set; }
}

public class Manager
{
    public Class Class { get; set; } = null!;
    public string? Summary { get; set; }
}

public class Engine
{
    public Class Class { get; set; } = null!;
    public string? Summary { get; set; }
}

public class Accessor
{
    public Class Class { get; set; } = null!;
    public string? Summary { get; set; }
}

public class Utility
{
    public Class Class { get; set; } = null!;
    public string? Summary { get; set; }
}

/// <summary>
/// Inside this namespace the name Enum means this class, not System.Enum, so code here must qualify
/// the system type to use it.
/// </summary>
public class Enum
{
    public string Name { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Enums.Visibility Visibility { get; set; }
    public List<string> Members { get; set; } = new List<string>();
    public string? Summary { get; set; }
    public string? FilePath { get; set; }
}

public class Class
{
    public string Name { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Enums.Visibility Visibility { get; set; }
    public List<Method> Methods { get; set; } = new List<Method>();
    public List<Property> Properties { get; set; } = new List<Property>();
    public string? OriginalText { get; set; }
    public string? FilePath { get; set; }
}

public class Method
{
    public string Name { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Enums.Visibility Visibility { get; set; }
    public List<Parameter> Parameters { get; set; } = new List<Parameter>();
    public string? ReturnType { get; set; }
    public string? BodyText { get; set; } // Full text of method implementation
}

public class Property
{
    public string Name { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Enums.Visibility Visibility { get; set; }
    public string Type { get; set; }
    public bool HasGetter { get; set; }
    public bool HasSetter { get; set; }
    public string? BodyText { get; set; } // Full text of property declaration
}

public class Parameter
{
    public string Name { get; set; }
    public string Type { get; set; }
    public bool HasDefaultValue { get; set; }
    public string? DefaultValue { get; set; }
}

/// <summary>
/// Base for the three front-end kinds; View, Component and Store add no members, so only the
/// concrete type tells them apart.
/// </summary>
public abstract class FrontEndFile
{
    public string Name { get; set; }
    public string? SourceText { get; set; } // Full text of the file content
    public string? Summary { get; set; }
    public string? FilePath { get; set; }
}

public class View : FrontEndFile { }

public class Component : FrontEndFile { }

public class Store : FrontEndFile { }
