using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using Contracts.Domain.Logic;
using Contracts.Dto;

namespace App.ServiceInvoker.Logging;

/// <summary>
/// Decides how much of a captured invocation may reach application or audit logging: scrubs the
/// request's captured parameter/response JSON and its incoming header values before the log-sink
/// caller sees them.
/// </summary>
public static partial class InvocationLogRedactor
{
    /// <summary>
    /// The value written in place of a secret. Unmistakably a placeholder in any log or viewer.
    /// </summary>
    public const string RedactedValue = "[redacted]";

    /// <summary>
    /// Credential-bearing HTTP headers. Matched case-insensitively, compared by name alone.
    /// </summary>
    private static readonly string[] CredentialHeaderNames =
    {
        "Authorization",
        "Proxy-Authorization",
        "Cookie",
    };

    /// <summary>
    /// Fragments that mark a member name as secret. <c>secret</c> deliberately covers
    /// <c>secretKey</c>, <c>clientSecret</c> and <c>clientSecretHash</c>.
    /// </summary>
    private static readonly string[] SensitiveNameFragments =
    {
        "password",
        "secret",
    };

    /// <summary>
    /// Suffixes that mark a name as non-sensitive metadata (an id, a URL or a name) even when it
    /// contains one of the <see cref="SensitiveNameFragments"/>.
    /// </summary>
    private static readonly string[] MetadataNameSuffixes =
    {
        "id",
        "url",
        "name",
    };

    /// <summary>
    /// Lazy so a host that captures nothing never reflects.
    /// </summary>
    private static readonly Lazy<HashSet<string>> AttributedPropertyNames =
        new(CollectAttributedPropertyNames);

    /// <summary>
    /// A JSON object key string and the start of its string value, <c>"key" : "</c>. Numeric,
    /// boolean, object and array values do not match, so this scan never pays for them.
    /// </summary>
    private static readonly Regex KeyWithStringValue = new(
        @"""((?:[^""\\]|\\.)*)""\s*:\s*""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The redaction resolver derived from each host's serializer options, cached so a host pays
    /// the derivation once rather than per request. Held weakly against the host options: keying
    /// it on those options would keep every derived entry, and the host's serializer, alive for the
    /// life of this process.
    /// </summary>
    private static readonly ConditionalWeakTable<JsonSerializerOptions, JsonSerializerOptions> LoggingOptionsByHostOptions = [];

    /// <summary>
    /// Returns the options to render log JSON with: the host's own serializer settings — naming
    /// policy, converters, unknown-member handling — extended with a resolver that redacts every
    /// string property carrying <see cref="SensitiveDataAttribute"/> or a sensitive-looking name.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The host options matter because the captured JSON is re-serialized with a freshly-resolved
    /// reflection contract: without them, a host's camelCase or enum-string configuration is lost and
    /// the audit record stops reflecting the application's own view of the message.
    /// </para>
    /// <para>
    /// A host that customizes <c>TypeInfoResolver</c> has that resolver composed, not replaced: the
    /// redaction modifier is added after it. When none is supplied,
    /// <c>DefaultJsonTypeInfoResolver</c> stands in as the base.
    /// </para>
    /// </remarks>
    public static JsonSerializerOptions GetLoggingOptions(JsonSerializerOptions hostOptions) =>
        LoggingOptionsByHostOptions.GetValue(hostOptions, static options => CreateLoggingOptions(options));

    /// <summary>
    /// Copies the host options into a new instance, so the host's own options keep their resolver
    /// and stay as they were.
    /// </summary>
    private static JsonSerializerOptions CreateLoggingOptions(JsonSerializerOptions hostOptions)
    {
        // The added modifier needs a base resolver to wrap, so the reflection-based default is
        // used when the host sets none.
        IJsonTypeInfoResolver hostResolver = hostOptions.TypeInfoResolver ?? new DefaultJsonTypeInfoResolver();

        return new JsonSerializerOptions(hostOptions)
        {
            TypeInfoResolver = JsonTypeInfoResolver.WithAddedModifier(hostResolver, RedactSensitiveStringProperties),
        };
    }

    /// <summary>
    /// Runs once per type contract. It swaps the getter of each sensitive string property, so the
    /// placeholder is what gets serialized while the object keeps its real value.
    /// </summary>
    private static void RedactSensitiveStringProperties(JsonTypeInfo typeInfo)
    {
        // Only object contracts have properties to rewrite. Collections, dictionaries and
        // primitives are passed through as they are.
        if (typeInfo.Kind != JsonTypeInfoKind.Object)
        {
            return;
        }

        foreach (JsonPropertyInfo property in typeInfo.Properties)
        {
            // A property with no getter is never written, so there is nothing to redact for it.
            if (property.PropertyType != typeof(string) || property.Get is null)
            {
                continue;
            }

            if (!IsSensitiveProperty(property))
            {
                continue;
            }

            // Captures the original getter first. A lambda that read property.Get directly would
            // call itself.
            Func<object, object?> getter = property.Get;

            // Redact keeps null and empty values, so an unset secret still reads as unset.
            property.Get = instance => Redact(getter(instance) as string);
        }
    }

    /// <summary>
    /// A member is sensitive when it is marked <see cref="SensitiveDataAttribute"/> (inherited or
    /// not), or when its name is sensitive according to <see cref="IsSensitiveKey"/>.
    /// </summary>
    private static bool IsSensitiveProperty(JsonPropertyInfo property)
    {
        // The attribute is checked first. When the provider is not a member, only the name test
        // applies.
        if (property.AttributeProvider is MemberInfo member && member.IsDefined(typeof(SensitiveDataAttribute), inherit: true))
        {
            return true;
        }

        // This is the serialized name after the host's naming policy, so camelCase names are the
        // ones tested.
        return IsSensitiveKey(property.Name);
    }

    /// <summary>
    /// Returns the redaction placeholder for a non-empty value and the value itself otherwise, so
    /// an empty secret still reads as "was not set".
    /// </summary>
    public static string? Redact(string? value) => string.IsNullOrEmpty(value) ? value : RedactedValue;

    /// <summary>
    /// Returns the value to record for <paramref name="name"/>: never the value of a credential
    /// header.
    /// </summary>
    public static string? RedactHeaderValue(string name, string? value)
    {
        // Null and empty values are recorded as they are; there is nothing to hide in them.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // A Bearer value is hidden under any header name. For example, "X-Token: Bearer abc" is
        // recorded as [redacted].
        return IsCredentialHeaderName(name) || value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? RedactedValue
            : value;
    }

    private static bool IsCredentialHeaderName(string name)
    {
        foreach (string candidate in CredentialHeaderNames)
        {
            if (string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks the normalized name: a name ending in one of the <see cref="MetadataNameSuffixes"/>
    /// is never sensitive; otherwise a name containing one of the
    /// <see cref="SensitiveNameFragments"/>, or matching a string property marked
    /// <see cref="SensitiveDataAttribute"/> in the contract assemblies, is sensitive.
    /// </summary>
    public static bool IsSensitiveKey(string? name)
    {
        // A missing name is never sensitive.
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        string normalized = Normalize(name);

        // If normalizing leaves nothing, the name is treated as non-sensitive.
        if (normalized.Length == 0)
        {
            return false;
        }

        // Suffixes win over fragments: a name ending in id, url or name is metadata even if it
        // contains "secret". The lists are lowercase and compared ordinally, so they match only
        // names in the form Normalize returns.
        foreach (string metadataSuffix in MetadataNameSuffixes)
        {
            if (normalized.EndsWith(metadataSuffix, StringComparison.Ordinal))
            {
                return false;
            }
        }

        foreach (string fragment in SensitiveNameFragments)
        {
            if (normalized.Contains(fragment, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // Reached last, so the reflection scan behind this set runs only when neither list has
        // decided.
        return AttributedPropertyNames.Value.Contains(normalized);
    }

    /// <summary>
    /// Replaces non-empty string values under sensitive names in captured invocation JSON with
    /// <see cref="RedactedValue"/>. The input is returned unchanged when nothing was redacted; only
    /// values under sensitive keys are redacted, so a sensitive-looking token inside an ordinary
    /// string value survives. Unparseable input is returned unchanged.
    /// </summary>
    public static string? ScrubJson(string? json)
    {
        // The cheap regex pre-scan means text with no sensitive key holding a string value is
        // never parsed.
        if (string.IsNullOrEmpty(json) || !HasSensitiveKeyWithStringValue(json))
        {
            return json;
        }

        JsonNode? document;

        try
        {
            document = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            // Text that does not parse is recorded as captured and is not dropped.
            return json;
        }

        // Parse returns null for the JSON literal null.
        if (document is null)
        {
            return json;
        }

        // When nothing changed, the original text is returned, so its formatting survives exactly.
        return !ScrubNode(document) ? json : document.ToJsonString();
    }

    /// <summary>
    /// The pattern match runs first and is cheap. Only when a sensitive-named key carries a string
    /// value is the document parsed.
    /// </summary>
    private static bool HasSensitiveKeyWithStringValue(string json)
    {
        // Group 1 is the raw key text between the quotes.
        foreach (Match match in KeyWithStringValue.Matches(json))
        {
            if (IsSensitiveKey(match.Groups[1].Value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Redacts sensitive-named string leaves in place; returns whether anything changed. Object and
    /// array values are walked so a sensitive-named string nested inside them is still found.
    /// </summary>
    private static bool ScrubNode(JsonNode node)
    {
        var changed = false;

        switch (node)
        {
            case JsonObject obj:

                // The keys are copied first because obj[key] is reassigned inside the loop.
                foreach (string key in obj.Select(static pair => pair.Key).ToList())
                {
                    JsonNode? value = obj[key];

                    switch (value)
                    {
                        case JsonValue scalar:

                            // Only non-empty strings are replaced. Numbers, booleans and empty
                            // strings under a sensitive key are left alone, and so are null
                            // values, which match no case.
                            if (IsSensitiveKey(key) && scalar.TryGetValue<string>(out var text) && text.Length > 0)
                            {
                                obj[key] = RedactedValue;
                                changed = true;
                            }

                            break;

                        // Nested containers are walked whatever their key, so a sensitive-named
                        // object is searched rather than replaced whole.
                        case JsonObject or JsonArray:
                            changed |= ScrubNode(value);
                            break;
                    }
                }

                break;

            case JsonArray arr:

                foreach (JsonNode? element in arr)
                {
                    if (element is JsonObject or JsonArray)
                    {
                        changed |= ScrubNode(element);
                    }
                }

                break;
        }

        return changed;
    }

    /// <summary>
    /// Scrubs headers and the two JSON carriers of a captured request in place, ahead of any sink
    /// rendering.
    /// </summary>
    public static void Scrub(LogInvocationRequestDto request)
    {
        // A null or empty header collection is skipped.
        if (request.RequestHeaders is { Count: > 0 } headers)
        {
            // The keys are copied because the loop writes values back into the same dictionary.
            foreach (string name in headers.Keys.ToList())
            {
                // RedactHeaderValue returns null only for a null value; an empty string is stored
                // in its place.
                headers[name] = RedactHeaderValue(name, headers[name]) ?? string.Empty;
            }
        }

        // Each carrier comes back unchanged when it holds no sensitive string value.
        request.ParameterJson = ScrubJson(request.ParameterJson);
        request.ResponseBodyJson = ScrubJson(request.ResponseBodyJson);
    }

    private static HashSet<string> CollectAttributedPropertyNames()
    {
        var names = new HashSet<string>(StringComparer.Ordinal);

        // The assembly declaring the marker attribute plus the one holding the logging DTOs.
        foreach (Assembly assembly in new[]
        {
            typeof(SensitiveDataAttribute).Assembly,
            typeof(LogInvocationRequestDto).Assembly,
        }.Distinct())
        {
            // If loading fails partway, the types that did load are still scanned. Failed slots
            // are null and are skipped below.
            Type?[] types;

            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                types = exception.Types;
            }

            foreach (Type? type in types)
            {
                if (type is null)
                {
                    continue;
                }

                // DeclaredOnly means each type reports only its own properties. Inherited ones are
                // found when their declaring type in these assemblies is scanned.
                foreach (PropertyInfo property in type.GetProperties(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (property.PropertyType == typeof(string) &&
                        property.IsDefined(typeof(SensitiveDataAttribute), inherit: true))
                    {
                        names.Add(Normalize(property.Name));
                    }
                }
            }
        }

        return names;
    }
}
