using System.Collections.Concurrent;
using Contracts.Domain.Logic.CSharp;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.MSBuild;
using Microsoft.CodeAnalysis.Text;
using Microsoft.Extensions.Logging;

namespace App.Local.Accessors;

/// <summary>
/// Keeps one MSBuildWorkspace solution loaded (the project's Services/Services.sln) and reads C#
/// files through it. The loaded solution is kept in step with the disk on every
/// EnsureWorkspaceForRoot: .cs files that were added, changed or removed are applied to the cached
/// Solution, and the solution is reopened when the .sln or a .csproj changed.
/// </summary>
public class RoslynAccessor : IDisposable
{
    private readonly ILogger<RoslynAccessor> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ConcurrentDictionary<ProjectId, Compilation> _compilationCache = new();

    private MSBuildWorkspace? _workspace;
    private Solution? _solution;
    private string? _solutionPath;
    private Dictionary<string, DateTime> _projectFileStamps = new(StringComparer.OrdinalIgnoreCase);

    private static readonly string[] SkippedDirectories = { "bin", "obj", "node_modules", ".git" };

    public RoslynAccessor(ILogger<RoslynAccessor> logger)
    {
        _logger = logger;
    }

    public async Task EnsureWorkspaceForRoot(string slnPath)
    {
        string fullPath = Path.GetFullPath(slnPath);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_solution is not null
                && string.Equals(_solutionPath, fullPath, StringComparison.OrdinalIgnoreCase)
                && !ProjectFilesChanged(fullPath))
            {
                SyncDocumentsWithDisk();
                return;
            }

            await OpenSolutionAsync(fullPath).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<T> WithSolutionAsync<T>(Func<Solution, Task<T>> action)
    {
        Solution solution = _solution ?? throw new InvalidOperationException("No solution is loaded. Call EnsureWorkspaceForRoot first.");
        await WarmCompilationCacheAsync(solution).ConfigureAwait(false);
        return await action(solution).ConfigureAwait(false);
    }

    public async Task<T> WithSolutionAsync<T>(string solutionPath, Func<Solution, Task<T>> action)
    {
        await EnsureWorkspaceForRoot(solutionPath).ConfigureAwait(false);
        return await WithSolutionAsync(action).ConfigureAwait(false);
    }

    public IReadOnlyDictionary<ProjectId, Compilation> GetCompilationCacheSnapshot()
    {
        return new Dictionary<ProjectId, Compilation>(_compilationCache);
    }

    /// <summary>
    /// Every C# document of the project whose .csproj is at csprojPath. When the project is not in
    /// the loaded solution, the .cs files under its folder are read on their own.
    /// </summary>
    public async Task<IEnumerable<CSharpFile>> GetAllProjectFilesByPathAsync(string csprojPath)
    {
        Project? project = FindProject(csprojPath);
        if (project is null)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(csprojPath)) ?? csprojPath;
            List<string> files = EnumerateSourceFiles(dir).ToList();
            CSharpCompilation compilation = CreateStandaloneCompilation(files);
            return compilation.SyntaxTrees.Select(tree => ReadFile(tree, compilation.GetSemanticModel(tree))).ToList();
        }

        Compilation? projectCompilation = await GetCompilationAsync(project).ConfigureAwait(false);
        List<CSharpFile> result = new();
        foreach (Document document in project.Documents.Where(d => d.FilePath is not null && IsSourceFile(d.FilePath)))
        {
            SyntaxTree? tree = await document.GetSyntaxTreeAsync().ConfigureAwait(false);
            if (tree is null || projectCompilation is null) continue;
            result.Add(ReadFile(tree, projectCompilation.GetSemanticModel(tree)));
        }
        return result;
    }

    /// <summary>
    /// The classes and enums of one file. The current text on disk is used even when the loaded
    /// solution holds an older copy; a file that does not exist gives null.
    /// </summary>
    public async Task<CSharpFile?> GetFileByPathAsync(string filePath)
    {
        string fullPath = Path.GetFullPath(filePath);
        if (!File.Exists(fullPath)) return null;
        string text = await File.ReadAllTextAsync(fullPath).ConfigureAwait(false);

        Document? document = FindDocument(fullPath);
        if (document is not null)
        {
            Document current = document.WithText(SourceText.From(text));
            Compilation? compilation = await current.Project.GetCompilationAsync().ConfigureAwait(false);
            SyntaxTree? tree = await current.GetSyntaxTreeAsync().ConfigureAwait(false);
            if (compilation is not null && tree is not null)
                return ReadFile(tree, compilation.GetSemanticModel(tree));
        }

        CSharpCompilation standalone = CreateStandaloneCompilation(new[] { fullPath });
        SyntaxTree only = standalone.SyntaxTrees.First();
        return ReadFile(only, standalone.GetSemanticModel(only));
    }

    public void Dispose()
    {
        _workspace?.Dispose();
        _gate.Dispose();
    }

    // ---------------------------------------------------------------- workspace

    private async Task OpenSolutionAsync(string fullPath)
    {
        _workspace?.Dispose();
        _compilationCache.Clear();
        _solution = null;
        _solutionPath = null;

        MSBuildWorkspace workspace = MSBuildWorkspace.Create();
        workspace.RegisterWorkspaceFailedHandler(e =>
            _logger.LogWarning("Roslyn workspace: {Kind} {Message}", e.Diagnostic.Kind, e.Diagnostic.Message));
        _workspace = workspace;

        _logger.LogInformation("Opening solution {Solution}", fullPath);
        _solution = await workspace.OpenSolutionAsync(fullPath).ConfigureAwait(false);
        _solutionPath = fullPath;
        _projectFileStamps = ReadProjectFileStamps(fullPath, _solution);
        // The disk may already be ahead of what MSBuild evaluated (for example generated files).
        SyncDocumentsWithDisk();
    }

    private static Dictionary<string, DateTime> ReadProjectFileStamps(string slnPath, Solution solution)
    {
        Dictionary<string, DateTime> stamps = new(StringComparer.OrdinalIgnoreCase)
        {
            [slnPath] = File.Exists(slnPath) ? File.GetLastWriteTimeUtc(slnPath) : DateTime.MinValue
        };
        foreach (string path in solution.Projects.Select(p => p.FilePath).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
            stamps[path] = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        return stamps;
    }

    private bool ProjectFilesChanged(string slnPath)
    {
        foreach ((string path, DateTime stamp) in _projectFileStamps)
        {
            DateTime now = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (now != stamp) return true;
        }
        return !_projectFileStamps.ContainsKey(slnPath);
    }

    /// <summary>
    /// Applies the .cs files on disk to the cached solution: changed texts replace the document
    /// text, new files under a project's folder are added, deleted files are removed. Compilations
    /// of touched projects, and of the projects depending on them, leave the cache.
    /// </summary>
    private void SyncDocumentsWithDisk()
    {
        if (_solution is null) return;
        Solution solution = _solution;
        HashSet<ProjectId> touched = new();

        foreach (ProjectId projectId in solution.ProjectIds)
        {
            Project project = solution.GetProject(projectId)!;
            if (project.FilePath is null || project.Language != LanguageNames.CSharp) continue;
            string projectDir = Path.GetDirectoryName(project.FilePath)!;

            HashSet<string> onDisk = new(EnumerateSourceFiles(projectDir), StringComparer.OrdinalIgnoreCase);
            foreach (Document document in project.Documents)
            {
                if (document.FilePath is null || !IsUnder(document.FilePath, projectDir) || !IsSourceFile(document.FilePath)) continue;
                if (!onDisk.Remove(document.FilePath))
                {
                    solution = solution.RemoveDocument(document.Id);
                    touched.Add(projectId);
                    continue;
                }

                // A text not materialized yet is read from disk by the workspace's loader on demand.
                if (!document.TryGetText(out SourceText? loaded)) continue;
                string diskText = File.ReadAllText(document.FilePath);
                if (loaded.ToString() == diskText) continue;
                solution = solution.WithDocumentText(document.Id, SourceText.From(diskText));
                touched.Add(projectId);
            }

            foreach (string newFile in onDisk)
            {
                DocumentId id = DocumentId.CreateNewId(projectId, newFile);
                solution = solution.AddDocument(id, Path.GetFileName(newFile), SourceText.From(File.ReadAllText(newFile)), filePath: newFile);
                touched.Add(projectId);
            }
        }

        if (touched.Count == 0) return;
        ProjectDependencyGraph graph = solution.GetProjectDependencyGraph();
        foreach (ProjectId id in touched.ToList())
        {
            _compilationCache.TryRemove(id, out _);
            foreach (ProjectId dependent in graph.GetProjectsThatTransitivelyDependOnThisProject(id))
                _compilationCache.TryRemove(dependent, out _);
        }
        _solution = solution;
    }

    private async Task WarmCompilationCacheAsync(Solution solution)
    {
        foreach (Project project in solution.Projects)
            await GetCompilationAsync(project).ConfigureAwait(false);
    }

    private async Task<Compilation?> GetCompilationAsync(Project project)
    {
        if (_compilationCache.TryGetValue(project.Id, out Compilation? cached)) return cached;
        Compilation? compilation = await project.GetCompilationAsync().ConfigureAwait(false);
        if (compilation is not null && ReferenceEquals(project.Solution, _solution))
            _compilationCache[project.Id] = compilation;
        return compilation;
    }

    private Project? FindProject(string csprojPath)
    {
        string full = Path.GetFullPath(csprojPath);
        return _solution?.Projects.FirstOrDefault(p =>
            p.FilePath is not null && string.Equals(Path.GetFullPath(p.FilePath), full, StringComparison.OrdinalIgnoreCase));
    }

    private Document? FindDocument(string fullPath)
    {
        if (_solution is null) return null;
        DocumentId? id = _solution.GetDocumentIdsWithFilePath(fullPath).FirstOrDefault();
        return id is null ? null : _solution.GetDocument(id);
    }

    private static IEnumerable<string> EnumerateSourceFiles(string directory)
    {
        if (!Directory.Exists(directory)) yield break;
        Stack<string> pending = new();
        pending.Push(directory);
        while (pending.Count > 0)
        {
            string current = pending.Pop();
            foreach (string file in Directory.EnumerateFiles(current, "*.cs"))
                yield return Path.GetFullPath(file);
            foreach (string sub in Directory.EnumerateDirectories(current))
            {
                if (SkippedDirectories.Contains(Path.GetFileName(sub), StringComparer.OrdinalIgnoreCase)) continue;
                pending.Push(sub);
            }
        }
    }

    private static bool IsSourceFile(string path) =>
        path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) &&
        !path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(part => part.Equals("obj", StringComparison.OrdinalIgnoreCase) || part.Equals("bin", StringComparison.OrdinalIgnoreCase));

    private static bool IsUnder(string path, string directory) =>
        Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A compilation of the given files against the running framework's assemblies. Types from
    /// other projects stay unresolved, but keep their names, which is all the readers need.
    /// </summary>
    private static CSharpCompilation CreateStandaloneCompilation(IEnumerable<string> files)
    {
        IEnumerable<SyntaxTree> trees = files.Select(f => CSharpSyntaxTree.ParseText(File.ReadAllText(f), path: f));
        string tpa = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? string.Empty;
        IEnumerable<MetadataReference> references = tpa
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => Path.GetFileName(p).StartsWith("System.", StringComparison.OrdinalIgnoreCase)
                        || Path.GetFileName(p).Equals("netstandard.dll", StringComparison.OrdinalIgnoreCase)
                        || Path.GetFileName(p).Equals("mscorlib.dll", StringComparison.OrdinalIgnoreCase))
            .Select(p => MetadataReference.CreateFromFile(p));
        return CSharpCompilation.Create("standalone", trees, references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));
    }

    // ---------------------------------------------------------------- reading symbols

    private static CSharpFile ReadFile(SyntaxTree tree, SemanticModel model)
    {
        CSharpFile file = new() { FilePath = tree.FilePath };
        SyntaxNode root = tree.GetRoot();

        foreach (TypeDeclarationSyntax declaration in root.DescendantNodes().OfType<TypeDeclarationSyntax>())
        {
            if (declaration is not (ClassDeclarationSyntax or RecordDeclarationSyntax)) continue;
            if (model.GetDeclaredSymbol(declaration) is not INamedTypeSymbol symbol) continue;
            file.Classes.Add(ReadClass(symbol));
        }

        foreach (EnumDeclarationSyntax declaration in root.DescendantNodes().OfType<EnumDeclarationSyntax>())
        {
            if (model.GetDeclaredSymbol(declaration) is not INamedTypeSymbol symbol) continue;
            file.Enums.Add(new CSharpEnum
            {
                Name = symbol.Name,
                Accessibility = MapAccessibility(symbol.DeclaredAccessibility),
                Members = symbol.GetMembers().OfType<IFieldSymbol>()
                    .Where(f => f.HasConstantValue)
                    .Select(f => new CSharpEnumMember { Name = f.Name, Value = Convert.ToInt64(f.ConstantValue) })
                    .ToList()
            });
        }

        return file;
    }

    private static CSharpClass ReadClass(INamedTypeSymbol symbol)
    {
        return new CSharpClass
        {
            Name = symbol.Name,
            Namespace = symbol.ContainingNamespace?.IsGlobalNamespace == false ? symbol.ContainingNamespace.ToDisplayString() : string.Empty,
            Accessibility = MapAccessibility(symbol.DeclaredAccessibility),
            IsAbstract = symbol.IsAbstract,
            IsStatic = symbol.IsStatic,
            IsRecord = symbol.IsRecord,
            TypeParameters = symbol.TypeParameters.Select(t => t.Name).ToList(),
            BaseTypeName = symbol.BaseType is { SpecialType: not SpecialType.System_Object } baseType && baseType.Name != "Object"
                ? baseType.Name
                : null,
            ImplementsIManagerService = symbol.AllInterfaces.Any(i => i.Name == "IManagerService")
                || symbol.Interfaces.Any(i => i.Name == "IManagerService"),
            IsServiceOnlyManager = symbol.GetAttributes().Any(a =>
                a.AttributeClass?.Name is "ServiceOnlyManagerAttribute" or "ServiceOnlyManager"),
            Properties = symbol.GetMembers().OfType<IPropertySymbol>()
                .Where(p => !p.IsIndexer && !p.IsImplicitlyDeclared)
                .Select(p => new CSharpProperty
                {
                    Name = p.Name,
                    Accessibility = MapAccessibility(p.DeclaredAccessibility),
                    IsStatic = p.IsStatic,
                    Type = ReadType(p.Type)
                })
                .ToList(),
            Methods = symbol.GetMembers().OfType<IMethodSymbol>()
                .Where(m => m.MethodKind == MethodKind.Ordinary && !m.IsImplicitlyDeclared)
                .Select(m => new CSharpMethod
                {
                    Name = m.Name,
                    Accessibility = MapAccessibility(m.DeclaredAccessibility),
                    IsStatic = m.IsStatic,
                    ReturnType = ReadType(m.ReturnType),
                    Parameters = m.Parameters.Select(p => new CSharpParameter
                    {
                        Name = p.Name,
                        Type = ReadType(p.Type),
                        HasDefaultValue = p.HasExplicitDefaultValue
                    }).ToList(),
                    Attributes = m.GetAttributes().Select(a => a.AttributeClass?.Name ?? string.Empty)
                        .Where(n => n.Length > 0).ToList()
                })
                .ToList()
        };
    }

    private static CSharpTypeRef ReadType(ITypeSymbol type)
    {
        bool nullable = type.NullableAnnotation == NullableAnnotation.Annotated;
        if (type is INamedTypeSymbol { OriginalDefinition.SpecialType: SpecialType.System_Nullable_T } wrapped)
        {
            CSharpTypeRef inner = ReadType(wrapped.TypeArguments[0]);
            inner.IsNullable = true;
            inner.DisplayText = type.ToDisplayString();
            return inner;
        }

        if (type is IArrayTypeSymbol array)
        {
            return new CSharpTypeRef
            {
                Name = "Array",
                DisplayText = type.ToDisplayString(),
                IsArray = true,
                IsNullable = nullable,
                TypeArguments = { ReadType(array.ElementType) }
            };
        }

        CSharpTypeRef result = new()
        {
            Name = SimpleName(type),
            DisplayText = type.ToDisplayString(),
            IsNullable = nullable,
            IsEnum = type.TypeKind == TypeKind.Enum,
            IsTypeParameter = type.TypeKind == TypeKind.TypeParameter
        };
        if (type is INamedTypeSymbol named)
            result.TypeArguments = named.TypeArguments.Select(ReadType).ToList();
        return result;
    }

    /// <summary>
    /// C# keyword names for the built-in types ("string", "int"), otherwise the metadata name
    /// without namespace or arity.
    /// </summary>
    private static string SimpleName(ITypeSymbol type) => type.SpecialType switch
    {
        SpecialType.System_String => "string",
        SpecialType.System_Boolean => "bool",
        SpecialType.System_Byte => "byte",
        SpecialType.System_SByte => "sbyte",
        SpecialType.System_Int16 => "short",
        SpecialType.System_UInt16 => "ushort",
        SpecialType.System_Int32 => "int",
        SpecialType.System_UInt32 => "uint",
        SpecialType.System_Int64 => "long",
        SpecialType.System_UInt64 => "ulong",
        SpecialType.System_Single => "float",
        SpecialType.System_Double => "double",
        SpecialType.System_Decimal => "decimal",
        SpecialType.System_Char => "char",
        SpecialType.System_Object => "object",
        SpecialType.System_Void => "void",
        _ => type.Name
    };

    private static AccessibilityEnum MapAccessibility(Accessibility accessibility) => accessibility switch
    {
        Accessibility.Public => AccessibilityEnum.Public,
        Accessibility.Private => AccessibilityEnum.Private,
        Accessibility.Internal => AccessibilityEnum.Internal,
        Accessibility.Protected => AccessibilityEnum.Protected,
        Accessibility.ProtectedOrInternal => AccessibilityEnum.ProtectedInternal,
        _ => AccessibilityEnum.Unknown
    };
}
