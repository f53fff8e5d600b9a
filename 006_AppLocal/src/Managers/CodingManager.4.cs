/*
 * Reads class information from a C# solution for an authenticated caller and returns it as text in
 * a response DTO. It resolves the project root, opens the project's solution through the semantic
 * navigation engine, and turns the requested class names into either overview text or method
 * listings. The operation and the number of names choose the path. Several names go through a
 * batch path. One name matching several symbols gives a combined listing. One name with a single
 * match gathers all of that type's declarations. File paths in the output are made relative to the
 * project root, with forward slashes.
 */
using App.Local.Engines;
using App.Local.Utilities;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto.SemanticNavigation;
using System.Text;

namespace App.Local.Managers
{
    public partial class CodingManager : IManagerService
    {
        /// <summary>
        /// The root directory is assigned on the shared _global object before the two calls that
        /// take _global run. Because _global is a field rather than a local, every call of this
        /// method writes to the same object. Everything after the solution path is worked out runs
        /// inside the callback given to WithSolutionAsync, and that callback's response is returned
        /// as is.
        /// </summary>
        [RequireAuthenticated]
        public async Task<SemanticClassReadOperationResponseDto> SemanticClassReadOperation(
            SemanticClassReadOperationRequestDto request)
        {
            _global.RootDir = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            AddOptionalLocalProjectIfExists(_global);
            string solutionFullPath = _global.GetSolutionFullPath();

            return await _semanticNavigationEngine.WithSolutionAsync(
                solutionFullPath,
                async solution =>
                {
                    string projectRootNormalized = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                    // Converts a document path for display. A null or blank path gives an empty
                    // string. A path whose relative form starts with ".." lies outside the project
                    // root and comes back unchanged. Any other path becomes relative, with forward
                    // slashes: with root C:\p, the path C:\p\src\A.cs gives "src/A.cs". The engine
                    // also receives this function, so its output uses the same form.
                    string RelFromRoot(string? path)
                    {
                        if (string.IsNullOrWhiteSpace(path))
                            return "";
                        string rel = Path.GetRelativePath(projectRootNormalized, path);
                        if (rel.StartsWith("..", StringComparison.Ordinal))
                            return path;
                        return rel.Replace(Path.DirectorySeparatorChar, '/');
                    }

                    // A null list counts as empty. Null or blank entries are dropped and the rest
                    // are trimmed, so [" Foo ", "", null] gives ["Foo"]. Duplicates are kept and
                    // handled once per occurrence.
                    List<string> classNames = (request.ClassNames ?? new List<string>())
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Select(s => s.Trim())
                        .ToList();
                    // Having no usable name is the only case here that reports Success = false. A
                    // class that cannot be found still counts as a success.
                    if (classNames.Count == 0)
                    {
                        return new SemanticClassReadOperationResponseDto
                        {
                            Success = false,
                            ErrorMessage = "No class name provided."
                        };
                    }

                    // Several names with the ClassMethods operation are handed entirely to the
                    // engine. The engine builds the whole response, including any blocks or
                    // truncation, and this method adds nothing.
                    if (request.Operation == SemanticClassReadOperationType.ClassMethods && classNames.Count > 1)
                    {
                        return await SemanticNavigationEngine.ReadMethodsForClassesAsync(
                            solution,
                            classNames,
                            request.TargetMethods,
                            RelFromRoot).ConfigureAwait(false);
                    }

                    // Several names with the Class operation are handled here one name at a time,
                    // in request order. Each name gets a "=== name ===" header. A name with no
                    // match writes "Class not found." and the loop moves on, so one missing class
                    // does not fail the request.
                    if (request.Operation == SemanticClassReadOperationType.Class && classNames.Count > 1)
                    {
                        var multiSb = new StringBuilder();
                        foreach (string cls in classNames)
                        {
                            string requestedName = cls;
                            List<(Microsoft.CodeAnalysis.Document document,
                                   Microsoft.CodeAnalysis.CSharp.Syntax.TypeDeclarationSyntax typeDecl,
                                   Microsoft.CodeAnalysis.INamedTypeSymbol typeSymbol)> matches =
                                await SemanticNavigationEngine.FindClassCandidatesAsync(
                                    solution,
                                    requestedName).ConfigureAwait(false);
                            if (matches.Count == 0)
                            {
                                multiSb.AppendLine($"=== {requestedName} ===");
                                multiSb.AppendLine("Class not found.");
                                multiSb.AppendLine();
                                continue;
                            }

                            multiSb.AppendLine($"=== {requestedName} ({matches.Count} match(es)) ===");
                            // Sorting matches by display string with ordinal comparison gives a
                            // stable order from one call to the next, whatever order the engine
                            // returns them in.
                            foreach (var m in matches.OrderBy(
                                        m => m.typeSymbol.ToDisplayString(),
                                        StringComparer.Ordinal))
                            {
                                string rel = RelFromRoot(m.document.FilePath);
                                Microsoft.CodeAnalysis.Text.SourceText text =
                                    await m.document.GetTextAsync().ConfigureAwait(false);
                                multiSb.AppendLine();
                                multiSb.AppendLine($"--- {m.typeSymbol.ToDisplayString()} ({rel}) ---");
                                multiSb.AppendLine(
                                    SemanticNavigationEngine.BuildClassOverviewText(text, rel, m.typeDecl, m.typeSymbol));
                            }
                            multiSb.AppendLine();
                        }
                        // This batch path returns the full text with no line limit and an empty
                        // Blocks list. TrimEnd removes the trailing blank lines left by the final
                        // AppendLine calls.
                        return new SemanticClassReadOperationResponseDto
                        {
                            Success = true,
                            OutputText = multiSb.ToString().TrimEnd(),
                            Blocks = new List<SemanticCodeBlockDto>(),
                            IsTruncated = false,
                            TruncationReason = null
                        };
                    }

                    // Only one name is used from here on. A single name reaches this point, and so
                    // do several names when the operation is neither Class nor ClassMethods. In
                    // that case every name after the first is ignored.
                    string className = classNames[0];
                    List<(Microsoft.CodeAnalysis.Document document,
                           Microsoft.CodeAnalysis.CSharp.Syntax.TypeDeclarationSyntax typeDecl,
                           Microsoft.CodeAnalysis.INamedTypeSymbol typeSymbol)> classMatches =
                        await SemanticNavigationEngine.FindClassCandidatesAsync(
                            solution,
                            className).ConfigureAwait(false);

                    // An unknown class gives a successful response whose text explains that the
                    // class was not found. No blocks are returned.
                    if (classMatches.Count == 0)
                    {
                        return new SemanticClassReadOperationResponseDto
                        {
                            Success = true,
                            OutputText = $"Class '{className}' not found.",
                            Blocks = new List<SemanticCodeBlockDto>(),
                            IsTruncated = false,
                            TruncationReason = null
                        };
                    }

                    // An ambiguous name, such as the same class name in two namespaces, is
                    // answered with every match, sorted by full display name. Each match is
                    // rendered only from the declaration the search returned, so other partial
                    // parts are not merged in. This path does not apply the line limit either, and
                    // Blocks stays empty.
                    if (classMatches.Count > 1)
                    {
                        var multiSb = new StringBuilder();
                        multiSb.AppendLine(
                            $"Found {classMatches.Count} matching symbols for '{className}'. Showing results for each:");

                        foreach (var m in classMatches.OrderBy(
                                    m => m.typeSymbol.ToDisplayString(),
                                    StringComparer.Ordinal))
                        {
                            Microsoft.CodeAnalysis.Document document = m.document;
                            Microsoft.CodeAnalysis.CSharp.Syntax.TypeDeclarationSyntax typeDecl = m.typeDecl;
                            Microsoft.CodeAnalysis.INamedTypeSymbol typeSymbol = m.typeSymbol;
                            string rel = RelFromRoot(document.FilePath);
                            Microsoft.CodeAnalysis.Text.SourceText text = await document.GetTextAsync().ConfigureAwait(false);

                            string singleOut;
                            // Within a match, ClassMethods passes request.TargetMethods on to
                            // filter the listing. Any other operation writes "Unsupported
                            // operation." under that match's header instead of failing the
                            // response.
                            switch (request.Operation)
                            {
                                case SemanticClassReadOperationType.Class:
                                    singleOut = SemanticNavigationEngine.BuildClassOverviewText(
                                        text, rel, typeDecl, typeSymbol);
                                    break;
                                case SemanticClassReadOperationType.ClassMethods:
                                    singleOut = SemanticNavigationEngine.BuildClassMethodsText(
                                        text, rel, typeDecl, request.TargetMethods);
                                    break;
                                default:
                                    singleOut = "Unsupported operation.";
                                    break;
                            }

                            multiSb.AppendLine();
                            multiSb.AppendLine(
                                $"=== {typeSymbol.ToDisplayString()} ({rel}) ===");
                            multiSb.AppendLine(singleOut);
                        }

                        return new SemanticClassReadOperationResponseDto
                        {
                            Success = true,
                            OutputText = multiSb.ToString().TrimEnd(),
                            Blocks = new List<SemanticCodeBlockDto>(),
                            IsTruncated = false,
                            TruncationReason = null
                        };
                    }

                    var single = classMatches[0];

                    var (doc, classDecl, classSymbol) = single;

                    // The search may return only one declaration, so every declaration of the
                    // resolved symbol is collected across the solution. This lets a partial class
                    // split over several files be shown whole.
                    List<(Microsoft.CodeAnalysis.Document document,
                           Microsoft.CodeAnalysis.CSharp.Syntax.TypeDeclarationSyntax typeDecl)> partialDeclarations =
                        await SemanticNavigationEngine.FindTypeDeclarationsAsync(
                            solution,
                            classSymbol).ConfigureAwait(false);

                    // If the lookup finds nothing, the declaration from the class search is used
                    // instead, so the loops below always have at least one part.
                    if (partialDeclarations.Count == 0)
                        partialDeclarations.Add((doc, classDecl));

                    string outputText;
                    List<SemanticCodeBlockDto> blocks = new();
                    switch (request.Operation)
                    {
                        case SemanticClassReadOperationType.Class:
                        {
                            // Each partial part is rendered from its own file's text and relative
                            // path, but always against the same class symbol. The parts are then
                            // joined with a blank line between them, in the order the engine
                            // returned them.
                            var overviewSections = new List<string>();
                            foreach (var part in partialDeclarations)
                            {
                                Microsoft.CodeAnalysis.Document partDoc = part.document;
                                Microsoft.CodeAnalysis.CSharp.Syntax.TypeDeclarationSyntax partDecl = part.typeDecl;
                                Microsoft.CodeAnalysis.Text.SourceText partText =
                                    await partDoc.GetTextAsync().ConfigureAwait(false);
                                string partRel = RelFromRoot(partDoc.FilePath);
                                overviewSections.Add(
                                    SemanticNavigationEngine.BuildClassOverviewText(
                                        partText,
                                        partRel,
                                        partDecl,
                                        classSymbol));
                            }

                            outputText = string.Join("\n\n", overviewSections);
                            blocks.Clear();
                            break;
                        }
                        // The engine reads methods across all partial parts, with the same
                        // TargetMethods filter, and returns both the combined text and the
                        // structured code blocks. This is the only path in this method whose
                        // response carries blocks.
                        case SemanticClassReadOperationType.ClassMethods:
                        {
                            (string clipped, List<SemanticCodeBlockDto> combinedBlocks) r =
                                await SemanticNavigationEngine.ReadClassMethodsAsync(
                                    partialDeclarations,
                                    classSymbol,
                                    request.TargetMethods,
                                    RelFromRoot).ConfigureAwait(false);
                            outputText = r.clipped;
                            blocks = r.combinedBlocks;
                            break;
                        }
                        // An unknown operation keeps the empty blocks list and returns the message
                        // as a successful response.
                        default:
                            outputText = "Unsupported operation.";
                            break;
                    }

                    // The single-match path caps its output at Semantic_MaxOutputLines. A non-null
                    // truncation reason means lines were cut, and it sets both IsTruncated and
                    // TruncationReason. A null reason means the text is returned whole.
                    string truncated = SemanticNavigationEngine.TruncateToMaxLines(
                        outputText,
                        Semantic_MaxOutputLines,
                        out string? truncationReason);

                    return new SemanticClassReadOperationResponseDto
                    {
                        Success = true,
                        OutputText = truncated,
                        Blocks = blocks,
                        IsTruncated = truncationReason != null,
                        TruncationReason = truncationReason
                    };
                }).ConfigureAwait(false);
        }
    }
}
