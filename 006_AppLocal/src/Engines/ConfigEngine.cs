using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Dto;
using App.Local.Accessors;
using App.Local.Utilities.I18n;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace App.Local.Engines;

/// <summary>
/// Manages app config values across storage kinds for the local provider.
/// </summary>
public class ConfigEngine
{
    private readonly FileSystemAccessor _fileSystemAccessor;
    private readonly AzureSdkAccessor _azureSdkAccessor;
    private readonly LocalSupabaseApiAccessor _supabaseApiAccessor;
    private readonly LocalizerFactory _localizerFactory;

    /// <summary>
    /// Removes AppConfiguration entries owned by the development environment binding from the App.Api appsettings files.
    /// </summary>
    public static void ClearDevelopmentBackingValues(string projectRoot)
    {
        var appApiPath = Path.Combine(projectRoot, "Services", "App.Api");
        if (!Directory.Exists(appApiPath))
            return;

        // The pattern also matches environment-specific files such as
        // appsettings.Development.json, so the development-owned keys are cleared from every
        // variant.
        foreach (var appSettingsPath in Directory.EnumerateFiles(appApiPath, "appsettings*.json"))
        {
            var document = JsonNode.Parse(File.ReadAllText(appSettingsPath)) as JsonObject;
            if (document?["AppConfiguration"] is not JsonObject appConfiguration)
                continue;

            var changed = false;
            // Keys are copied to a list first because removing from a JsonObject while enumerating
            // it would invalidate the enumeration.
            foreach (var key in appConfiguration.Select(entry => entry.Key).ToList())
            {
                if (DevelopmentEnvironmentBinding.OwnsConfig(key, ConfigType.AppSettings))
                    changed |= appConfiguration.Remove(key);
            }

            // Files are rewritten only when a key was actually removed, so untouched files keep
            // their original formatting.
            if (changed)
                File.WriteAllText(appSettingsPath, document!.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public ConfigEngine(FileSystemAccessor fileSystemAccessor, AzureSdkAccessor azureSdkAccessor, LocalSupabaseApiAccessor supabaseApiAccessor, LocalizerFactory localizerFactory)
    {
        _fileSystemAccessor = fileSystemAccessor;
        _azureSdkAccessor = azureSdkAccessor;
        _supabaseApiAccessor = supabaseApiAccessor;
        _localizerFactory = localizerFactory;
    }

    /// <summary>
    /// Upserts the config key in local files based on config type.
    /// For AppSettings: edits the App.Api/AppConfiguration class.
    /// </summary>
    public void UpsertConfigKeyInFiles(string projectRoot, ConfigValue config)
    {
        // Only AppSettings are stored as shared .cs properties; other types do not require code changes.
        if (config.Type != ConfigType.AppSettings)
            return;

        var appConfigPath = Path.Combine(projectRoot, "Services", "App.Api", "AppConfiguration.cs");
        EnsurePropertyInAppConfigurationClass(appConfigPath, config.Name);
    }

    /// <summary>
    /// Sets the config value in the mapped file.
    /// Mapping:
    /// - EnvironmentVariables: react-app/.env
    /// - AppSettings: Services/App.Api/appsettings.json under "AppConfiguration"
    /// </summary>
    public void SetConfigValueInFiles(string projectRoot, ConfigValue config, string? value)
    {
        var localizer = _localizerFactory.Create();
        switch (config.Type)
        {
            case ConfigType.EnvironmentVariables:
                var envPath = Path.Combine(projectRoot, "react-app", ".env");
                UpdateEnvFile(envPath, config.Name, value);
                break;
            case ConfigType.AppSettings:
                var appSettingsPath = Path.Combine(projectRoot, "Services", "App.Api", "appsettings.json");
                UpdateAppSettingsUnderAppConfiguration(appSettingsPath, config.Name, value);
                break;
            default:
                throw new NotSupportedException(string.Format(localizer.T(LocalStringKey.Config_UnsupportedType), config.Type));
        }
    }

    /// <summary>
    /// Deletes the config key from local files based on config type.
    /// </summary>
    public void DeleteConfigKeyFromFiles(string projectRoot, ConfigValue config)
    {
        switch (config.Type)
        {
            case ConfigType.EnvironmentVariables:
                var envPath = Path.Combine(projectRoot, "react-app", ".env");
                UpdateEnvFile(envPath, config.Name, null);
                break;
            case ConfigType.AppSettings:
                var appSettingsPath = Path.Combine(projectRoot, "Services", "App.Api", "appsettings.json");
                UpdateAppSettingsUnderAppConfiguration(appSettingsPath, config.Name, null);
                // Also remove the property from AppConfiguration.cs on deletion.
                var appConfigPath = Path.Combine(projectRoot, "Services", "App.Api", "AppConfiguration.cs");
                RemovePropertyFromAppConfigurationClass(appConfigPath, config.Name);
                break;
            default:
                throw new NotSupportedException($"Config type '{config.Type}' is not supported for local file storage.");
        }
    }

    /// <summary>
    /// Updates a config value locally.
    /// For AppSettings, also ensures the C# property exists, or removes the key when a non-secret value is cleared.
    /// </summary>
    public void UpdateConfigValue(string projectRoot, ConfigValue config, string? value)
    {
        SetConfigValueInFiles(projectRoot, config, value);
        if (config.Type != ConfigType.AppSettings)
            return;

        // A null value for a non-secret setting means it is being cleared, so its JSON key and C#
        // property are both removed. A secret keeps its property even with a null value.
        if (value != null || config.IsSecret)
        {
            // Secret App.Api settings may not have a real value locally; still create the C# property.
            UpsertConfigKeyInFiles(projectRoot, config);
            return;
        }

        DeleteConfigKeyFromFiles(projectRoot, config);
    }

    /// <summary>
    /// Project values are applied first and task diffs second, so a task diff for the same key
    /// overrides the project value.
    /// </summary>
    public void ApplyProjectAndTaskConfigOverlay(string projectRoot, IEnumerable<ConfigValueDto>? projectConfigValues, IEnumerable<ConfigDiffDto>? taskConfigDiffs)
    {
        if (projectConfigValues != null)
        {
            foreach (var value in projectConfigValues)
            {
                // Secrets can intentionally have a null stored value; keep their key but remove any local plaintext backing value.
                if (value.Value != null || value.IsSecret)
                {
                    var config = value.ToEntity();
                    // A secret's plaintext is never written locally. Passing null removes any
                    // existing backing value while UpdateConfigValue keeps the property.
                    UpdateConfigValue(projectRoot, config, config.IsSecret ? null : value.Value);
                }
            }
        }

        if (taskConfigDiffs == null)
            return;

        foreach (var diff in taskConfigDiffs)
        {
            if (diff?.Value == null)
                continue;

            var config = new ConfigValue
            {
                Name = diff.Value.Name,
                Type = diff.Value.Type,
                Value = diff.Value.Value,
                IsSecret = diff.Value.IsSecret,
                SecretId = diff.Value.SecretId,
                Description = diff.Value.Description
            };
            switch (diff.Operation)
            {
                case ConfigDiffOperation.Add:
                case ConfigDiffOperation.Update:
                    // Secrets are forced to null for the same reason as above. A non-secret Add or
                    // Update with a null value is ignored rather than treated as a delete.
                    var value = config.IsSecret ? null : diff.Value.Value;
                    if (config.IsSecret || value != null)
                        UpdateConfigValue(projectRoot, config, value);
                    break;
                case ConfigDiffOperation.Delete:
                    DeleteConfigKeyFromFiles(projectRoot, config);
                    break;
            }
        }
    }

    public List<ConfigItemDto> GetAllConfigs(string projectRoot, bool getLocal = false)
    {
        var configs = new List<ConfigItemDto>();

        // Read environment variables from .env
        var envPath = Path.Combine(projectRoot, "react-app", ".env");
        if (File.Exists(envPath))
        {
            var envLines = File.ReadAllLines(envPath);
            foreach (var line in envLines)
            {
                // Comment lines and blank lines are skipped. A line whose '=' is at index 0 has no
                // key and is dropped by the check below.
                if (!string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#"))
                {
                    var separatorIndex = line.IndexOf('=');
                    if (separatorIndex > 0)
                    {
                        var key = line.Substring(0, separatorIndex).Trim();
                        // Only the first '=' separates key from value, so values that themselves
                        // contain '=' are kept whole.
                        var value = line.Substring(separatorIndex + 1).Trim();
                        configs.Add(new ConfigItemDto
                        {
                            Name = key,
                            Value = value,
                            Type = ConfigType.EnvironmentVariables,
                            IsSecret = false
                        });
                    }
                }
            }
        }

        // Read AppSettings from appsettings.json
        var appSettingsPath = Path.Combine(projectRoot, 
            "Services", 
            "App.Api", 
            getLocal 
                ? "appsettings.Development.json" 
                : "appsettings.json"
            );
        if (File.Exists(appSettingsPath))
        {
            var jsonContent = File.ReadAllText(appSettingsPath);
            try
            {
                // Deserializing to object leaves nested values as JsonElement, which is why the
                // type test below is needed.
                var rootElement = JsonSerializer.Deserialize<Dictionary<string, object>>(jsonContent);
                if (rootElement != null && rootElement.TryGetValue("AppConfiguration", out var appConfigObj) && appConfigObj is JsonElement appConfigElement)
                {
                    if (appConfigElement.ValueKind == JsonValueKind.Object)
                    {
                        var appConfig = JsonSerializer.Deserialize<Dictionary<string, object>>(appConfigElement.GetRawText());
                        if (appConfig != null)
                        {
                            foreach (var kvp in appConfig)
                            {
                                configs.Add(new ConfigItemDto
                                {
                                    Name = kvp.Key,
                                    Value = kvp.Value?.ToString(),
                                    Type = ConfigType.AppSettings,
                                    IsSecret = false
                                });
                            }
                        }
                    }
                }
            }
            catch
            {
                // Ignore parse errors
            }
        }

        return configs;
    }

    // External systems:
    // - .env files placed in react-app folder
    // - appsettings.json placed in Services/App.Api folder

    private void UpdateEnvFile(string envPath, string key, string? value)
    {
        var lines = File.Exists(envPath) ? new List<string>(File.ReadAllLines(envPath)) : new List<string>();
        // Matching is by prefix "key=", so a line written as "key = value" with spaces is not
        // found, and a new line is appended instead. Only the first match is replaced or removed.
        var existingIndex = lines.FindIndex(l => l.StartsWith(key + "="));
        if (value == null)
        {
            // delete the line
            if (existingIndex != -1)
                lines.RemoveAt(existingIndex);
        }
        else
        {
            var newLine = $"{key}={value}";
            if (existingIndex != -1)
                lines[existingIndex] = newLine;
            else
                lines.Add(newLine);
        }
        File.WriteAllLines(envPath, lines);
    }

    private void UpdateAppSettingsUnderAppConfiguration(string appSettingsPath, string key, string? value)
    {
        var jsonContent = File.Exists(appSettingsPath) ? File.ReadAllText(appSettingsPath) : "{}";

        var rootDict = JsonSerializer.Deserialize<Dictionary<string, object>>(jsonContent) ?? new Dictionary<string, object>();

        Dictionary<string, object> appConfigDict;
        if (rootDict.TryGetValue("AppConfiguration", out var appConfigObj) && appConfigObj is JsonElement appConfigElement)
        {
            if (appConfigElement.ValueKind == JsonValueKind.Object)
            {
                // Existing entries round-trip as JsonElement, so values that are not strings are
                // written back unchanged. Only the key being set becomes a string.
                appConfigDict = JsonSerializer.Deserialize<Dictionary<string, object>>(appConfigElement.GetRawText()) ?? new Dictionary<string, object>();
            }
            else
            {
                // A non-object AppConfiguration value is discarded and replaced with an object.
                appConfigDict = new Dictionary<string, object>();
            }
        }
        else
        {
            appConfigDict = new Dictionary<string, object>();
        }

        if (value == null)
        {
            appConfigDict.Remove(key);
        }
        else
        {
            appConfigDict[key] = value;
        }

        rootDict["AppConfiguration"] = appConfigDict;

        // The whole file is reserialized, so comments and the original formatting in
        // appsettings.json are not preserved.
        var newJson = JsonSerializer.Serialize(rootDict, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(appSettingsPath, newJson);
    }

    /// <summary>
    /// Ensures the AppConfiguration.cs class contains a public string property for the given key.
    /// Does nothing if the file or class is missing or a matching property already exists.
    /// The property name is derived from the key as a valid C# identifier.
    /// </summary>
    private void EnsurePropertyInAppConfigurationClass(string appConfigPath, string key)
    {
        if (!File.Exists(appConfigPath))
            return;

        var code = File.ReadAllText(appConfigPath);
        var tree = CSharpSyntaxTree.ParseText(code);
        var root = tree.GetRoot();

        // Find the AppConfiguration class declaration.
        var classDecl = root.DescendantNodes().OfType<ClassDeclarationSyntax>()
            .FirstOrDefault(c => c.Identifier.Text == "AppConfiguration");
        if (classDecl == null)
            return;
        
        // Make a valid C# property name from key.
        var propertyName = ToValidCSharpIdentifier(key);

        // Check if a property with this name exists (case-insensitive)
        var propExists = classDecl.Members.OfType<PropertyDeclarationSyntax>()
            .Any(p => string.Equals(p.Identifier.Text, propertyName, StringComparison.OrdinalIgnoreCase));
        if (propExists)
            return;

        // Create new public string property initialized to an empty string
        var newProperty = SyntaxFactory.PropertyDeclaration(
            SyntaxFactory.ParseTypeName("string"),
            SyntaxFactory.Identifier(propertyName)
        )
        .AddModifiers(SyntaxFactory.Token(SyntaxKind.PublicKeyword))
        .AddAccessorListAccessors(
            SyntaxFactory.AccessorDeclaration(SyntaxKind.GetAccessorDeclaration)
                .WithSemicolonToken(SyntaxFactory.Token(SyntaxKind.SemicolonToken)),
            SyntaxFactory.AccessorDeclaration(SyntaxKind.SetAccessorDeclaration)
                .WithSemicolonToken(SyntaxFactory.Token(SyntaxKind.SemicolonToken))
        )
        .WithInitializer(SyntaxFactory.EqualsValueClause(SyntaxFactory.LiteralExpression(SyntaxKind.StringLiteralExpression, SyntaxFactory.Literal(string.Empty))))
        .WithSemicolonToken(SyntaxFactory.Token(SyntaxKind.SemicolonToken));

        // Add property to class
        var newClassDecl = classDecl.AddMembers(newProperty);

        // Replace the old class node with new node in the root
        var newRoot = root.ReplaceNode(classDecl, newClassDecl);

        // Overwrite the file with normalized code
        File.WriteAllText(appConfigPath, newRoot.NormalizeWhitespace().ToFullString());
    }

    /// <summary>
    /// Removes the specified property from AppConfiguration.cs class.
    /// </summary>
    /// <param name="appConfigPath">Path to AppConfiguration.cs</param>
    /// <param name="key">Config key/property name</param>
    private void RemovePropertyFromAppConfigurationClass(string appConfigPath, string key)
    {
        if (!File.Exists(appConfigPath))
            return;

        var code = File.ReadAllText(appConfigPath);
        var tree = CSharpSyntaxTree.ParseText(code);
        var root = tree.GetRoot();

        var classDecl = root.DescendantNodes().OfType<ClassDeclarationSyntax>()
            .FirstOrDefault(c => c.Identifier.Text == "AppConfiguration");
        if (classDecl == null)
            return;

        var propertyName = ToValidCSharpIdentifier(key);

        // Only the first case-insensitive match is removed, using the same name mapping as the one
        // used when the property was added.
        var existingProp = classDecl.Members
            .OfType<PropertyDeclarationSyntax>()
            .FirstOrDefault(p => string.Equals(p.Identifier.Text, propertyName, StringComparison.OrdinalIgnoreCase));

        if (existingProp == null)
            return;

        var newClassDecl = classDecl.RemoveNode(existingProp, Microsoft.CodeAnalysis.SyntaxRemoveOptions.KeepExteriorTrivia);
        var newRoot = root.ReplaceNode(classDecl, newClassDecl!);
        File.WriteAllText(appConfigPath, newRoot.NormalizeWhitespace().ToFullString());
    }

    /// <summary>
    /// Transforms a config key into a valid C# identifier (property name).
    /// e.g., "some_key" => "SomeKey"
    /// If the result is not a valid identifier, add "C_" prefix.
    /// </summary>
    private static string ToValidCSharpIdentifier(string key)
    {
        // Separators are dropped and each part's first letter is upper-cased, for example
        // "api-base_url" becomes "ApiBaseUrl". The rest of each part keeps its case.
        var parts = key.Split(new[] { '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
        var pascalCase = string.Concat(parts.Select(p => char.ToUpper(p[0]) + p.Substring(1)));

        if (!SyntaxFacts.IsValidIdentifier(pascalCase))
            pascalCase = $"C_{pascalCase}";

        return pascalCase;
    }
}
