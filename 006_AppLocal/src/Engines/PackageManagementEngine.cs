/*
 * Searches the NuGet and npm registries through injected accessors, and adds package references to
 * a .csproj or package.json. Each result DTO returned by a public method first passes through
 * RedactLargeLeafStrings, which walks the object graph by reflection and replaces any string over
 * 4000 characters with a placeholder. The NuGet path edits the project XML in memory, saves it,
 * then re-parses the saved text to check each reference. The npm path merges entries into
 * dependencies and devDependencies, asks the registry about versions and @types packages, and
 * writes package.json. It then runs an install through the node process accessor and re-reads the
 * files to verify the result.
 */
using System.Collections;
using System.Reflection;
using App.Local.Accessors;
using App.Local.Utilities.I18n;
using Contracts.Dto;

namespace App.Local.Engines;

public class PackageManagementEngine
{
    /// <summary>
    /// The accessors and the localizer factory are set only in the constructor, and the engine
    /// keeps no other instance state between calls.
    /// </summary>
    private readonly FileSystemAccessor _fileSystemAccessor;
    private readonly NpmRegistryAccessor _npmRegistryAccessor;
    private readonly NugetRegistryAccessor _nugetRegistryAccessor;
    private readonly NodeProcessAccessor _nodeProcessAccessor;
    private readonly LocalizerFactory _localizerFactory;

    /// <summary>
    /// Compares by identity so the visited set tracks object instances, not value equality. Two
    /// distinct DTOs that override Equals to compare equal are both walked, and a cycle is still
    /// caught because the same instance is seen twice.
    /// </summary>
    private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Instance = new();

        /// <summary>
        /// The new modifier hides the inherited static object.Equals(object, object); this is the
        /// interface implementation the HashSet calls.
        /// </summary>
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

        /// <summary>
        /// Uses the runtime identity hash and ignores any overridden GetHashCode, so hashing stays
        /// consistent with ReferenceEquals in Equals.
        /// </summary>
        public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }

    public PackageManagementEngine(
        FileSystemAccessor fileSystemAccessor,
        NpmRegistryAccessor npmRegistryAccessor,
        NugetRegistryAccessor nugetRegistryAccessor,
        NodeProcessAccessor nodeProcessAccessor,
        LocalizerFactory localizerFactory)
    {
        _fileSystemAccessor = fileSystemAccessor;
        _npmRegistryAccessor = npmRegistryAccessor;
        _nugetRegistryAccessor = nugetRegistryAccessor;
        _nodeProcessAccessor = nodeProcessAccessor;
        _localizerFactory = localizerFactory;
    }

    // Very verbose logs can blow up agent context. Keep the output but redact any extremely large string content.
    private const string LargeContentPlaceholder = "large content, removed to reduce context usage";
    /// <summary>
    /// Replacement needs strictly more characters than this: a 4000-character string is kept, and a
    /// 4001-character one becomes the placeholder.
    /// </summary>
    private const int MaxLeafStringChars = 4000; // keep smaller strings (and smaller version lists) intact

    /// <summary>
    /// Mutates the graph in place and returns the same instance it was given, so callers can wrap a
    /// constructor expression directly. A string passed at the top level comes back unchanged,
    /// because only containers can swap out a string member. A fresh visited set is made for each
    /// call.
    /// </summary>
    private static T RedactLargeLeafStrings<T>(T value)
    {
        if (value is null)
        {
            return value;
        }

        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        RedactLargeLeafStringsInternal(value, visited);
        return value;
    }

    /// <summary>
    /// Dispatches on the runtime type in a fixed order: skipped scalar types, then dictionaries,
    /// arrays, lists, other enumerables, and finally public properties. Order matters because
    /// arrays also implement IList and dictionaries also implement IEnumerable; in those general
    /// branches the string replacement would be lost.
    /// </summary>
    private static void RedactLargeLeafStringsInternal(object obj, HashSet<object> visited)
    {
        if (obj is null)
        {
            return;
        }

        // The runtime type is used rather than T, so a property declared as object that holds a
        // list is still walked as a list.
        var type = obj.GetType();

        // Do not recurse into ordinary strings (including small version strings).
        if (type == typeof(string))
        {
            // A string can't be edited in place, so a long string is replaced only by whichever
            // container branch holds it.
            return;
        }

        // Fast path: primitives/enums/small structs don't need redaction.
        if (type.IsPrimitive || type.IsEnum)
        {
            return;
        }

        // Also skip common small value types that would otherwise trigger reflection.
        if (type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(Guid) || type == typeof(TimeSpan))
        {
            return;
        }

        // Avoid infinite recursion / cost for reference types.
        if (!type.IsValueType)
        {
            // Add returns false for an instance already seen, which ends cycles and walks a shared
            // sub-object only once. Value types aren't tracked, because each boxing produces a new
            // object and would never match.
            if (!visited.Add(obj))
            {
                return;
            }
        }

        // Dictionaries
        if (obj is IDictionary dictionary)
        {
            // Only values are inspected; keys are left alone even if they are long strings. A long
            // string value is overwritten under its own key, and other non-null values are walked.
            foreach (DictionaryEntry entry in dictionary)
            {
                if (entry.Value is string s)
                {
                    if (s.Length > MaxLeafStringChars)
                    {
                        dictionary[entry.Key] = LargeContentPlaceholder;
                    }
                }
                else if (entry.Value is not null)
                {
                    RedactLargeLeafStringsInternal(entry.Value, visited);
                }
            }

            return;
        }

        // Arrays
        if (obj is Array array)
        {
            // Uses GetValue and SetValue so any element type works, including a typed string[]
            // where the placeholder is assigned as a string.
            for (var i = 0; i < array.Length; i++)
            {
                var item = array.GetValue(i);
                if (item is string s)
                {
                    if (s.Length > MaxLeafStringChars)
                    {
                        array.SetValue(LargeContentPlaceholder, i);
                    }
                }
                else if (item is not null)
                {
                    RedactLargeLeafStringsInternal(item, visited);
                }
            }

            return;
        }

        // Lists
        if (obj is IList list)
        {
            // Reached by List<T> and other IList implementations that aren't arrays; items are
            // replaced by index.
            for (var i = 0; i < list.Count; i++)
            {
                var item = list[i];
                if (item is string s)
                {
                    if (s.Length > MaxLeafStringChars)
                    {
                        list[i] = LargeContentPlaceholder;
                    }
                }
                else if (item is not null)
                {
                    RedactLargeLeafStringsInternal(item, visited);
                }
            }

            return;
        }

        // Generic enumerables (IEnumerable<T>, LINQ results, etc.)
        if (obj is IEnumerable enumerable)
        {
            // Has no setter, so long strings yielded here are left in place and only non-null
            // items are walked. Walking a lazy sequence runs its query.
            foreach (var item in enumerable)
            {
                if (item is not null)
                {
                    RedactLargeLeafStringsInternal(item, visited);
                }
            }

            return;
        }

        // POCOs / DTOs: recurse via public instance properties
        var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        foreach (var prop in properties)
        {
            // Properties without both a getter and a setter are skipped entirely, so a get-only
            // collection property is neither redacted nor walked. Indexers are skipped because
            // they can't be read without arguments.
            if (!prop.CanRead || !prop.CanWrite || prop.GetIndexParameters().Length != 0)
            {
                continue;
            }

            object? value;
            try
            {
                // A getter that throws just causes that property to be skipped; the rest of the
                // object is still processed.
                value = prop.GetValue(obj);
            }
            catch
            {
                continue;
            }

            if (value is string s)
            {
                if (s.Length > MaxLeafStringChars)
                {
                    try
                    {
                        // If the setter throws, the original long string stays; redaction never
                        // fails the surrounding operation.
                        prop.SetValue(obj, LargeContentPlaceholder);
                    }
                    catch
                    {
                        // Best effort only.
                    }
                }

                continue;
            }

            if (value is not null)
            {
                // Nested DTOs and collections held by a property are walked with the same visited
                // set.
                RedactLargeLeafStringsInternal(value, visited);
            }
        }
    }

    /// <summary>
    /// Passes the request straight to the NuGet accessor and only redacts the returned DTO.
    /// </summary>
    public async Task<NugetPackageSearchResultDto> SearchNugetPackagesAsync(NugetPackageSearchRequestDto request)
    {
        var result = await _nugetRegistryAccessor.SearchAsync(request);
        return RedactLargeLeafStrings(result);
    }

    /// <summary>
    /// Adds or updates a NuGet package reference in a .csproj file.
    /// </summary>
    /// <param name="request">The package id, version, and optionally indentation.</param>
    /// <param name="csprojPath">The full path to the .csproj file.</param>
    /// <returns>AddNugetPackageResultDto containing the before/after contents, log output, and indentation used.</returns>
    public async Task<AddNugetPackageResultDto> AddNugetPackageAsync(AddNugetPackageRequestDto request, string csprojPath)
    {
        // The localizer is created per call and used for the per-package and error messages. The
        // summary messages further down are fixed English text.
        var t = _localizerFactory.Create();

        // Read file as text
        var beforeText = File.ReadAllText(csprojPath);
        // Parse XML for PackageReference operations
        var doc = System.Xml.Linq.XDocument.Load(csprojPath);
        // A document without a root element throws instead of returning a failure DTO.
        var root = doc.Root ?? throw new InvalidOperationException(t.T(LocalStringKey.Package_InvalidCsprojMissingRoot));
        // Find first existing ItemGroup or create
        var itemGroup = root.Elements().FirstOrDefault(e => e.Name.LocalName == "ItemGroup");
        if (itemGroup == null)
        {
            // Created in the root's default namespace so namespaced project files get an element
            // that the namespace-qualified lookups below will find.
            itemGroup = new System.Xml.Linq.XElement(root.GetDefaultNamespace() + "ItemGroup");
            root.Add(itemGroup);
        }
        // Prepare package requests
        var packageNamespace = root.GetDefaultNamespace();
        var packagesToInstall = new List<(string PackageId, string Version)>();
        // A non-empty Packages list takes precedence, and the single PackageId and Version are
        // used only when the list is null or empty. Null entries and entries with a blank id or
        // version are dropped without a result item. Values are trimmed.
        if (request.Packages != null && request.Packages.Count > 0)
        {
            foreach (var pkg in request.Packages)
            {
                if (pkg == null)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(pkg.PackageId) && !string.IsNullOrWhiteSpace(pkg.Version))
                {
                    packagesToInstall.Add((pkg.PackageId.Trim(), pkg.Version.Trim()));
                }
            }
        }
        else if (!string.IsNullOrWhiteSpace(request.PackageId) && !string.IsNullOrWhiteSpace(request.Version))
        {
            packagesToInstall.Add((request.PackageId.Trim(), request.Version.Trim()));
        }

        // With nothing valid to add, the file is not written, and before and after are both the
        // original text.
        if (packagesToInstall.Count == 0)
        {
            return RedactLargeLeafStrings(new AddNugetPackageResultDto {
                Success = false,
                Message = "No packages were provided.",
                CsprojPath = csprojPath,
                BeforeCsproj = beforeText,
                AfterCsproj = beforeText,
                InstallLog = string.Empty,
                PackageResults = new List<AddNugetPackageResultItemDto>()
            });
        }

        // Add/update all packages
        var perPackageResults = new List<AddNugetPackageResultItemDto>();
        // Duplicate ids in one request interact through the in-memory document. Take Foo 1.0 then
        // Foo 2.0: the second entry updates the element the first added, so both report success
        // here. Verification then marks Foo 1.0 failed, because the file holds 2.0.
        foreach (var (packageId, version) in packagesToInstall)
        {
            // Check for existing
            var existing = itemGroup.Elements(packageNamespace + "PackageReference")
                .FirstOrDefault(e => string.Equals(e.Attribute("Include")?.Value, packageId, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // Only a Version attribute is read. A reference that gives its version as a child
                // element reads as null, so it is updated and gets a Version attribute added.
                var existingVersion = existing.Attribute("Version")?.Value;
                // An existing Include="Foo" Version="1.2.3" with a requested 1.2.3 leaves the
                // element untouched and counts as a success with the no-changes message.
                if (string.Equals(existingVersion, version, StringComparison.OrdinalIgnoreCase))
                {
                    perPackageResults.Add(new AddNugetPackageResultItemDto {
                        PackageId = packageId,
                        Version = version,
                        Success = true,
                        Message = string.Format(t.T(LocalStringKey.Package_NugetAlreadyInstalledNoChanges), packageId, version)
                    });
                    continue;
                }
            }

            // Add or update
            if (existing != null)
            {
                // Updating in place keeps the element's position and any other attributes or
                // children it has.
                existing.SetAttributeValue("Version", version);
            }
            else
            {
                // New references go at the end of the chosen ItemGroup with Include and Version
                // attributes.
                itemGroup.Add(new System.Xml.Linq.XElement(packageNamespace + "PackageReference",
                    new System.Xml.Linq.XAttribute("Include", packageId),
                    new System.Xml.Linq.XAttribute("Version", version)));
            }

            perPackageResults.Add(new AddNugetPackageResultItemDto {
                PackageId = packageId,
                Version = version,
                Success = true,
                Message = string.Format(t.T(LocalStringKey.Package_NugetAddedOrUpdated), packageId, version)
            });
        }
        // Reached whenever at least one package was requested, even if none changed. The document
        // was loaded without preserving whitespace, so AfterCsproj can differ in formatting from
        // BeforeCsproj.
        doc.Save(csprojPath);
        // Read file as text after
        var afterText = File.ReadAllText(csprojPath);

        // Verify actual result (file content) per package.
        var verifyDoc = System.Xml.Linq.XDocument.Parse(afterText);
        var verifyRoot = verifyDoc.Root;
        if (verifyRoot != null)
        {
            var ns = verifyRoot.GetDefaultNamespace();
            foreach (var item in perPackageResults)
            {
                var exists = verifyRoot
                    .Descendants(ns + "PackageReference")
                    .Any(e =>
                        string.Equals(e.Attribute("Include")?.Value, item.PackageId, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(e.Attribute("Version")?.Value, item.Version, StringComparison.OrdinalIgnoreCase));

                if (!exists && !string.IsNullOrWhiteSpace(item.PackageId) && !string.IsNullOrWhiteSpace(item.Version))
                {
                    item.Success = false;
                    item.Message = string.Format(t.T(LocalStringKey.Package_NugetAddFailed), item.PackageId, item.Version);
                }
            }
        }

        // Already-installed items count as successes. For example, three requests with one failing
        // verification give Success false and "Added/updated 2/3 package(s)."
        var allSuccess = perPackageResults.All(p => p.Success);
        var successCount = perPackageResults.Count(p => p.Success);
        var overallMessage = allSuccess
            ? $"Added/updated {successCount} package(s)."
            : $"Added/updated {successCount}/{perPackageResults.Count} package(s).";

        // No restore is run, so the install log stays empty; the summary is not localized, unlike
        // the per-package messages.
        return RedactLargeLeafStrings(new AddNugetPackageResultDto {
            Success = allSuccess,
            Message = overallMessage,
            CsprojPath = csprojPath,
            BeforeCsproj = beforeText,
            AfterCsproj = afterText,
            InstallLog = string.Empty, // nothing to install for NuGet addition
            PackageResults = perPackageResults
        });
    }

    /// <summary>
    /// Passes the request straight to the npm accessor and only redacts the returned DTO.
    /// </summary>
    public async Task<NpmPackageSearchResultDto> SearchNpmPackagesAsync(NpmPackageSearchRequestDto request)
    {
        var result = await _npmRegistryAccessor.SearchAsync(request);
        return RedactLargeLeafStrings(result);
    }

    /// <summary>
    /// Order matters: read and validate package.json, plan the edits in memory, write once,
    /// install, then re-read and verify. Every early return leaves the file unwritten.
    /// </summary>
    public async Task<AddNpmPackageResultDto> AddNpmPackageAsync(AddNpmPackageRequestDto request, string packageJsonPath)
    {
        var t = _localizerFactory.Create();

        // package.json's directory serves as the working directory for the lock file, the
        // tsconfig.json check and the install.
        var cwd = Path.GetDirectoryName(packageJsonPath);
        // Capture debug info to include in InstallLog
        var debugLogs = new List<string>();
        debugLogs.Add($"[Debug] packageJsonPath: {packageJsonPath}");
        debugLogs.Add($"[Debug] cwd: {cwd}");
        debugLogs.Add($"[Debug] package.json exists: {File.Exists(packageJsonPath)}");

        // Read before contents
        var beforePkg = File.Exists(packageJsonPath) ? File.ReadAllText(packageJsonPath) : string.Empty;
        debugLogs.Add($"[Debug] beforePkg length: {beforePkg.Length}");
        // Only the lock file's length is used, as a debug line for comparison with the length
        // after install.
        var beforeLockPath = Path.Combine(cwd!, "package-lock.json");
        var beforeLock = File.Exists(beforeLockPath) ? File.ReadAllText(beforeLockPath) : string.Empty;
        debugLogs.Add($"[Debug] beforeLock length: {beforeLock.Length}");

        // Load and merge package.json using System.Text.Json.Nodes
        if (string.IsNullOrWhiteSpace(beforePkg))
        {
            return RedactLargeLeafStrings(new AddNpmPackageResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Package_NpmFailedToReadPackageJson),
                PackageJsonPath = packageJsonPath,
                BeforePackageJson = beforePkg,
                AfterPackageJson = beforePkg,
                InstallLog = string.Join("\n", debugLogs)
            });
        }

        System.Text.Json.Nodes.JsonNode? pkgRoot;
        try
        {
            // Parse errors are turned into a failure result, and the full exception text goes into
            // the debug log.
            pkgRoot = System.Text.Json.Nodes.JsonNode.Parse(beforePkg);
        }
        catch (Exception ex)
        {
            debugLogs.Add($"[Debug] Error parsing package.json: {ex}");
            return RedactLargeLeafStrings(new AddNpmPackageResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Package_NpmPackageJsonParseFailed),
                PackageJsonPath = packageJsonPath,
                BeforePackageJson = beforePkg,
                AfterPackageJson = beforePkg,
                InstallLog = string.Join("\n", debugLogs)
            });
        }

        // A valid JSON file whose root is not an object, such as "[]", is rejected.
        if (pkgRoot is not System.Text.Json.Nodes.JsonObject rootObject)
        {
            debugLogs.Add($"[Debug] package.json root was not an object.");
            return RedactLargeLeafStrings(new AddNpmPackageResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Package_NpmPackageJsonNotObject),
                PackageJsonPath = packageJsonPath,
                BeforePackageJson = beforePkg,
                AfterPackageJson = beforePkg,
                InstallLog = string.Join("\n", debugLogs)
            });
        }

        // A missing or non-object dependencies value is replaced by an empty object. Reassigning
        // the key ensures it exists on the root, so any later write also creates an empty section.
        if (rootObject["dependencies"] is not System.Text.Json.Nodes.JsonObject dependencies)
        {
            dependencies = new System.Text.Json.Nodes.JsonObject();
        }
        rootObject["dependencies"] = dependencies;

        // Same as dependencies, so a written file always has a devDependencies object even when no
        // types package was added.
        if (rootObject["devDependencies"] is not System.Text.Json.Nodes.JsonObject devDependencies)
        {
            devDependencies = new System.Text.Json.Nodes.JsonObject();
        }
        rootObject["devDependencies"] = devDependencies;

        // Prepare packages list
        var packagesToInstall = new List<(string Name, string? Version)>();
        // Same precedence as the NuGet path, but the version is optional: a blank version becomes
        // null and is later resolved from the registry. Entries with a blank name are dropped.
        if (request.Packages != null && request.Packages.Count > 0)
        {
            foreach (var pkg in request.Packages)
            {
                if (pkg == null || string.IsNullOrWhiteSpace(pkg.PackageName))
                {
                    continue;
                }

                packagesToInstall.Add((pkg.PackageName.Trim(), string.IsNullOrWhiteSpace(pkg.Version) ? null : pkg.Version!.Trim()));
            }
        }
        else if (!string.IsNullOrWhiteSpace(request.PackageName))
        {
            packagesToInstall.Add((request.PackageName!.Trim(), string.IsNullOrWhiteSpace(request.Version) ? null : request.Version!.Trim()));
        }

        // This early return carries an empty InstallLog, so the debug lines gathered so far are
        // discarded.
        if (packagesToInstall.Count == 0)
        {
            return RedactLargeLeafStrings(new AddNpmPackageResultDto {
                Success = false,
                Message = "No packages were provided.",
                PackageJsonPath = packageJsonPath,
                BeforePackageJson = beforePkg,
                AfterPackageJson = beforePkg,
                InstallLog = string.Empty,
                PackageResults = new List<AddNpmPackageResultItemDto>()
            });
        }

        var perPackageResults = new List<AddNpmPackageResultItemDto>();
        // Set when any dependency or devDependency entry is written in memory; it decides whether
        // the file is written and npm install runs at all.
        bool plannedChanges = false;

        // Determine if project uses TypeScript - if tsconfig.json exists we'll include @types when needed
        var tsConfigExists = File.Exists(Path.Combine(cwd!, "tsconfig.json"));

        foreach (var (pkgName, requestedVersion) in packagesToInstall)
        {
            var spec = string.IsNullOrWhiteSpace(requestedVersion) ? pkgName : pkgName + "@" + requestedVersion;

            // If the caller explicitly requested a specific version, verify it exists via the registry.
            // When no version is supplied, we still prefer the registry's pinned latest.
            if (!string.IsNullOrWhiteSpace(requestedVersion))
            {
                var normalizedRequested = requestedVersion.Trim();
                // The accessor receives debugLogs so its registry lookups can add to the same log.
                // A missing version gives a failed item, and nothing is written for that package.
                var exists = await _npmRegistryAccessor.PackageVersionExistsAsync(pkgName, normalizedRequested, debugLogs);
                if (!exists)
                {
                    perPackageResults.Add(new AddNpmPackageResultItemDto
                    {
                        PackageName = pkgName,
                        Version = normalizedRequested,
                        Success = false,
                        Message = $"No matching version found for {pkgName}@{normalizedRequested}."
                    });
                    continue;
                }
            }

            // Determine what version string to write into package.json for the primary package
            string versionToWrite;
            if (!string.IsNullOrWhiteSpace(requestedVersion))
            {
                // The requested text is written as given, so "4.17.21" pins an exact version with
                // no caret added.
                versionToWrite = requestedVersion.Trim();
            }
            else
            {
                // Prefer the registry's pinned version when the caller did not request a specific version.
                var resolved = await _npmRegistryAccessor.TryResolveLatestVersionAsync(pkgName, debugLogs);
                versionToWrite = resolved is not null ? "^" + resolved : "latest";
                debugLogs.Add($"[Debug] resolved version for {pkgName}: {versionToWrite}");
            }

            bool isAlreadyInstalled = false;
            try
            {
                // dependencies is checked first and devDependencies only if the name isn't there.
                // Only an exact, case-insensitive string match counts as installed: an existing
                // "^4.17.20" against "^4.17.21" is overwritten. A package already in
                // devDependencies with a different version gets a dependencies entry too.
                if (dependencies.TryGetPropertyValue(pkgName, out var existing) &&
                    existing is System.Text.Json.Nodes.JsonValue existingValue)
                {
                    var existingText = existingValue.ToString()?.Trim() ?? string.Empty;
                    isAlreadyInstalled = !string.IsNullOrWhiteSpace(existingText) &&
                        string.Equals(existingText, versionToWrite, StringComparison.OrdinalIgnoreCase);
                }
                else if (devDependencies.TryGetPropertyValue(pkgName, out var existingDev) &&
                    existingDev is System.Text.Json.Nodes.JsonValue existingDevValue)
                {
                    var existingText = existingDevValue.ToString()?.Trim() ?? string.Empty;
                    isAlreadyInstalled = !string.IsNullOrWhiteSpace(existingText) &&
                        string.Equals(existingText, versionToWrite, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                // A failure here leaves isAlreadyInstalled false, so the entry is written as if
                // new.
                debugLogs.Add($"[Debug] Failed to detect existing version for {pkgName}: {ex}");
            }

            if (!isAlreadyInstalled)
            {
                // New or changed packages always go into dependencies, never devDependencies.
                dependencies[pkgName] = versionToWrite;
                plannedChanges = true;
            }

            // If this is a TypeScript project and the package doesn't ship with its own bundled types,
            // include its corresponding @types package as a devDependency when available.
            if (tsConfigExists)
            {
                // Runs even when the primary package was already installed, so a types package
                // alone can cause a write and an install. For example, "express" maps to
                // "@types/express".
                var typesPkg = GetTypesPackageName(pkgName);
                if (!string.IsNullOrWhiteSpace(typesPkg))
                {
                    // An existing types entry in either section is left untouched, whatever
                    // version it has.
                    var existsInDeps = dependencies.TryGetPropertyValue(typesPkg, out _) ||
                                       devDependencies.TryGetPropertyValue(typesPkg, out _);
                    if (!existsInDeps)
                    {
                        // The types package is added only if the registry reports that it exists.
                        // Its version is resolved with the same caret or "latest" rule as the
                        // primary package.
                        var typesExists = await _npmRegistryAccessor.PackageExistsAsync(typesPkg, debugLogs);
                        if (typesExists)
                        {
                            var typesVer = await _npmRegistryAccessor.TryResolveLatestVersionAsync(typesPkg, debugLogs);
                            var typesVersionWrite = typesVer is not null ? "^" + typesVer : "latest";
                            devDependencies[typesPkg] = typesVersionWrite;
                            plannedChanges = true;
                            debugLogs.Add($"[Debug] will add types {typesPkg}@{typesVersionWrite} for {pkgName}");
                        }
                    }
                }
            }

            // Mark per-package status. Since we cannot map additional output to a single package,
            // we'll mark the primary package as success (the install command will handle dependencies).
            perPackageResults.Add(new AddNpmPackageResultItemDto
            {
                PackageName = pkgName,
                Version = versionToWrite,
                Success = true,
                Message = isAlreadyInstalled
                    ? string.Format(t.T(LocalStringKey.Package_NpmAlreadyInstalledNoChanges), spec)
                    : string.Format(t.T(LocalStringKey.Package_NpmInstalled), spec)
            });
        }

        // Reached when nothing was written in memory. That includes the case where every package
        // was already present or failed the version check, in which case failed items are still in
        // PackageResults.
        if (!plannedChanges)
        {
            debugLogs.Add($"[Debug] All requested npm packages already installed; no changes.");
            return RedactLargeLeafStrings(new AddNpmPackageResultDto
            {
                Success = true,
                Message = "All packages already installed; no changes.",
                PackageJsonPath = packageJsonPath,
                BeforePackageJson = string.Empty,
                AfterPackageJson = string.Empty,
                InstallLog = string.Empty,
                PackageResults = perPackageResults
            });
        }

        // Serialize back to package.json with pretty formatting
        var serializeOptions = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
        // The whole file is rewritten with the serializer's indentation, so its original
        // formatting is not kept.
        var newPkgJson = rootObject.ToJsonString(serializeOptions);
        // Written before the install so npm reads the new entries from disk.
        await File.WriteAllTextAsync(packageJsonPath, newPkgJson);

        debugLogs.Add($"[Debug] package.json updated; invoking dependency install via accessor");

        // Invoke npm install via accessor so behavior is centralized and consistent
        var (ok, stdout, stderr) = _nodeProcessAccessor.InstallDependencies(cwd);

        // Re-read after the install because npm may rewrite package.json itself; the verification
        // below uses this text.
        var finalPkg = File.Exists(packageJsonPath) ? File.ReadAllText(packageJsonPath) : string.Empty;
        var finalLockPath = Path.Combine(cwd!, "package-lock.json");
        var finalLock = File.Exists(finalLockPath) ? File.ReadAllText(finalLockPath) : string.Empty;
        debugLogs.Add($"[Debug] finalPkg length: {finalPkg.Length}");
        debugLogs.Add($"[Debug] finalLock length: {finalLock.Length}");

        // Plain text comparison: a file identical to the original means the planned edits did not
        // land, and that is reported as an update failure.
        var packageJsonChanged = beforePkg != finalPkg;
        // Both the install and a changed file are needed; a failed install with a changed file
        // still fails, with npm's stderr as the message.
        var overallSuccessInitial = ok && packageJsonChanged;

        // Build message
        string message;
        if (overallSuccessInitial)
        {
            // Items that failed the version check are counted here. Three requests with one
            // missing version give "Installed 2/3 package(s)."
            var successCount = perPackageResults.Count(p => p.Success);
            message = successCount == perPackageResults.Count
                ? $"Installed {successCount} package(s)."
                : $"Installed {successCount}/{perPackageResults.Count} package(s).";
        }
        else
        {
            // The file check takes priority in the message, so an unchanged file is reported as an
            // update failure even if npm also failed.
            if (!packageJsonChanged)
            {
                message = "Failed to update package.json.";
            }
            else
            {
                // Use npm error if available, else generic
                message = !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim() : "Failed to install packages.";
            }
        }

        bool overallSuccess = overallSuccessInitial;
        // Final verification: ensure package.json contains the requested packages and types
        if (overallSuccess)
        {
            // Mark a package failed if after-install package.json is still missing it
            try
            {
                // A parse failure is only logged, and item results stay as they were.
                var verifyRoot = System.Text.Json.Nodes.JsonNode.Parse(finalPkg) as System.Text.Json.Nodes.JsonObject;
                var verifyDeps = verifyRoot?["dependencies"] as System.Text.Json.Nodes.JsonObject;
                var verifyDevDeps = verifyRoot?["devDependencies"] as System.Text.Json.Nodes.JsonObject;

                foreach (var p in perPackageResults.Where(p => p.Success))
                {
                    // Checks presence by name in either section; the version found is not compared
                    // with the one written.
                    var found = (verifyDeps?.TryGetPropertyValue(p.PackageName, out var fv) == true) ||
                                (verifyDevDeps?.TryGetPropertyValue(p.PackageName, out var dv) == true);
                    if (!found)
                    {
                        p.Success = false;
                        p.Message = string.Format(t.T(LocalStringKey.Package_NpmFailedToInstall), p.PackageName);
                    }
                }
            }
            catch (Exception ex)
            {
                debugLogs.Add("[Debug] Failed to verify package.json after install: " + ex.Message);
            }

            // Any failed item makes the overall result false, including version-check failures
            // from before the install. The message built above may still read as an install count.
            overallSuccess = overallSuccess && perPackageResults.All(p => p.Success);
        }

        // Add stdout/stderr to install log
        var installLog = string.Join("\n", new[] { stdout, stderr }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

        // A successful result blanks the file contents and logs to keep output small. A failure
        // returns before and after texts plus the debug lines followed by npm's trimmed stdout and
        // stderr.
        return RedactLargeLeafStrings(new AddNpmPackageResultDto
        {
            Success = overallSuccess,
            Message = message,
            PackageJsonPath = packageJsonPath,
            BeforePackageJson = overallSuccess ? string.Empty : beforePkg,
            AfterPackageJson = overallSuccess ? string.Empty : finalPkg,
            InstallLog = overallSuccess ? string.Empty : string.Join("\n", debugLogs.Append(installLog).Where(s => !string.IsNullOrWhiteSpace(s))),
            PackageResults = perPackageResults
        });
    }

    // Helper to determine the corresponding @types package name for a given package
    // - For scoped packages (@scope/name) the @types name becomes @types/scope__name
    // - For unscoped packages (name) the @types name is @types/name
    // - Returns null when the package already appears to be types or cannot be mapped
    private static string? GetTypesPackageName(string? packageName)
    {
        // Blank input gives null, which the caller treats as having no types package.
        if (string.IsNullOrWhiteSpace(packageName))
        {
            return null;
        }

        // The prefix check ignores case, so "@Types/node" also gets no types package.
        if (packageName.StartsWith("@types/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Handle scoped packages like @scope/name
        if (packageName.StartsWith("@", StringComparison.Ordinal))
        {
            // split by '/'
            var parts = packageName.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                var scope = parts[0].TrimStart('@');
                var name = parts[1];
                // "@babel/core" splits into "@babel" and "core" and becomes "@types/babel__core".
                // A bare "@scope" or a three-part name like "@a/b/c" falls through to null.
                return "@types/" + scope + "__" + name;
            }

            // If it's just a scope (weird), don't attempt to guess
            return null;
        }

        // Unscoped package
        return "@types/" + packageName;
    }
}
