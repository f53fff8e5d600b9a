/*
 * Implements three authenticated operations of the manager: a Roslyn-based reference search, and
 * two ways of changing project files. GetReferences loads the solution through the semantic
 * navigation engine and resolves a class, and optionally a member, by name. It collects
 * declaration blocks, plus implementations when the target is an interface or interface member,
 * and source references with surrounding context. The two collections are capped at 120 and 200
 * entries, and the result is returned as a summary text and sorted code blocks. UpdateFile and
 * AddNewFile write content into the project, record the path through the git accessor and then
 * regenerate front-end output for the file. Both turn any exception into a failed response
 * carrying its message.
 */
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Entities;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;
using Contracts.Dto.Enums;
using Contracts.Dto.Interfaces;
using Contracts.Dto.SemanticNavigation;
using LibGit2Sharp;
using Microsoft.AspNetCore.Http;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace App.Local.Managers;

public partial class CodingManager : IManagerService
{
    /// <summary>
    /// The project root is stored on the shared _global object before the solution path is read
    /// from it, so that state is in place for every later call in this request.
    /// </summary>
    [RequireAuthenticated]
    public async Task<GetReferencesResponseDto> GetReferences(GetReferencesRequestDto request)
    {
        _global.RootDir = ProjectPathHelper.GetProjectRoot(request.ProjectName);
        AddOptionalLocalProjectIfExists(_global);

        var solutionPath = _global.GetSolutionFullPath();

        // The lambda runs against the loaded solution, and the DTO it returns is passed back
        // unchanged as the method's result.
        var response = await _semanticNavigationEngine.WithSolutionAsync(
            solutionPath,
            async solution =>
            {
                var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                var compilationCache = _semanticNavigationEngine.GetCompilationCacheSnapshot();

                // Each candidate carries its document, type syntax and symbol, so later steps can
                // render text and search semantically without another lookup.
                List<(Document document, TypeDeclarationSyntax typeSyntax, INamedTypeSymbol classSymbol)> matches = await SemanticNavigationEngine.FindClassCandidatesAsync(solution, request.ClassName).ConfigureAwait(false);
                // A missing class is not an error: Success stays true and the message goes out
                // with empty blocks.
                if (matches.Count == 0)
                {
                    return new GetReferencesResponseDto
                    {
                        Success = true,
                        OutputText = $"Class '{request.ClassName}' not found.",
                        Blocks = new List<SemanticCodeBlockDto>(),
                        IsTruncated = false,
                        TruncationReason = null
                    };
                }

                // With several candidates no reference search is done. Each match gets one
                // MatchHeader block, ordered by its ordinal display string so output is stable.
                if (matches.Count > 1)
                {
                    var ambBlocks = new List<SemanticCodeBlockDto>();
                    var ambSb = new System.Text.StringBuilder();
                    ambSb.AppendLine($"Found {matches.Count} matching symbols for '{request.ClassName}'. Showing results for each:");
                    foreach (var match in matches.OrderBy(m => m.classSymbol.ToDisplayString(), StringComparer.Ordinal))
                    {
                        var rel = ToRelativePath(match.document.FilePath);
                        var matchText = await match.document.GetTextAsync().ConfigureAwait(false);
                        var typeSyntax = match.typeSyntax;
                        // The span runs from the type's start to the end of its opening brace, so
                        // only the header (attributes, modifiers, name, bases) is shown. If that
                        // end is not past the start, the whole type span is used.
                        var closingBraceEnd = typeSyntax.OpenBraceToken.Span.End;
                        var fullSpan = closingBraceEnd > typeSyntax.SpanStart
                            ? Microsoft.CodeAnalysis.Text.TextSpan.FromBounds(typeSyntax.SpanStart, closingBraceEnd)
                            : typeSyntax.Span;
                        var fullText = SemanticNavigationEngine.FormatSpanWithLineNumbers(matchText, fullSpan);

                        ambSb.AppendLine($"- {match.classSymbol.ToDisplayString()} ({rel})");
                        ambBlocks.Add(new SemanticCodeBlockDto
                        {
                            Kind = "MatchHeader",
                            Symbol = match.classSymbol.ToDisplayString(),
                            FilePath = rel,
                            StartLine = matchText.Lines.GetLineFromPosition(fullSpan.Start).LineNumber + 1,
                            EndLine = matchText.Lines.GetLineFromPosition(fullSpan.End).LineNumber + 1,
                            Text = fullText
                        });
                    }

                    return new GetReferencesResponseDto
                    {
                        Success = true,
                        OutputText = ambSb.ToString().TrimEnd(),
                        Blocks = ambBlocks,
                        IsTruncated = false,
                        TruncationReason = null
                    };
                }

                // Exactly one candidate remains at this point, so index 0 is the resolved class.
                var classMatch = matches[0];
                var document = classMatch.document;
                var typeDeclaration = classMatch.typeSyntax;
                var classSymbol = classMatch.classSymbol;

                // targetSymbols are searched for declarations and references. The interface lists
                // drive the implementation search, and declaredOn feeds the "Declared on" summary
                // line.
                var targetSymbols = new List<ISymbol>();
                var interfaceSymbolsForImplSearch = new List<INamedTypeSymbol>();
                ISymbol? interfaceMemberForImplSearch = null;
                var declaredOn = new List<string>();

                // Without a member name the class itself is the target. If it is an interface, its
                // implementing types are added to the declarations later.
                if (string.IsNullOrWhiteSpace(request.MemberName))
                {
                    targetSymbols.Add(classSymbol);
                    if (classSymbol.TypeKind == TypeKind.Interface)
                    {
                        interfaceSymbolsForImplSearch.Add(classSymbol);
                    }
                }
                else
                {
                    var memberName = request.MemberName.Trim();
                    // Every resolved member becomes a target. An empty result gets the engine's
                    // not-found text, still as a successful response.
                    var resolvedMembers = SemanticNavigationEngine.FindMembersIncludingInherited(classSymbol, memberName);
                    if (resolvedMembers.Count == 0)
                    {
                        return new GetReferencesResponseDto
                        {
                            Success = true,
                            OutputText = SemanticNavigationEngine.BuildMemberNotFoundText(classSymbol, memberName, "Member"),
                            Blocks = new List<SemanticCodeBlockDto>(),
                            IsTruncated = false,
                            TruncationReason = null
                        };
                    }

                    // Containing types without a value are skipped, and the rest become distinct
                    // display names sorted ordinally. For example, members found on Base and
                    // Derived yield "Base, Derived".
                    declaredOn = resolvedMembers
                        .Select(m => m.ContainingType)
                        .Where(ct => ct != null)
                        .Select(ct => ct!.ToDisplayString())
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(s => s, StringComparer.Ordinal)
                        .ToList();

                    targetSymbols.AddRange(resolvedMembers);

                    // Only the first member declared on an interface drives the implementation
                    // search, so at most one interface and one interface member are used.
                    var interfaceHint = resolvedMembers.FirstOrDefault(m => m.ContainingType?.TypeKind == TypeKind.Interface);
                    if (interfaceHint != null)
                    {
                        interfaceSymbolsForImplSearch.Add(interfaceHint.ContainingType!);
                        interfaceMemberForImplSearch = interfaceHint;
                    }
                }

                // Duplicates are removed with SymbolEqualityComparer.Default so the same symbol is
                // not searched twice.
                targetSymbols = targetSymbols
                    .Distinct(SymbolEqualityComparer.Default)
                    .ToList();

                // decls holds a path, a 1-based line and the trimmed first line, and is used for
                // counting. declarationBlocks holds the rendered blocks. declarationKeys stops the
                // same file span being added twice, even when it is reached through different
                // symbols.
                var decls = new List<(string FilePath, int LineNumber, string Text)>();
                var declarationBlocks = new List<SemanticCodeBlockDto>();
                var declarationKeys = new HashSet<(string FilePath, int SpanStart, int SpanLength)>();

                // Adds each source declaration of the symbol once (keyed by file and span): a type
                // shows its header up to the opening brace, a member its whole declaration.
                async Task AppendDeclarationBlocksAsync(ISymbol symbol)
                {
                    foreach (var syntaxRef in symbol.DeclaringSyntaxReferences)
                    {
                        // The cap is checked before each syntax reference, so decls never grows
                        // beyond 120. Reaching exactly 120 is what callers treat as full.
                        if (decls.Count >= 120) return;
                        // Syntax trees that do not map to a solution document with a file path are
                        // skipped.
                        var declDocument = solution.GetDocument(syntaxRef.SyntaxTree);
                        if (declDocument?.FilePath == null) continue;
                        var node = await syntaxRef.GetSyntaxAsync().ConfigureAwait(false);
                        var span = node is TypeDeclarationSyntax typeDecl && typeDecl.OpenBraceToken.Span.End > typeDecl.SpanStart
                            ? Microsoft.CodeAnalysis.Text.TextSpan.FromBounds(typeDecl.SpanStart, typeDecl.OpenBraceToken.Span.End)
                            : node.Span;
                        // HashSet.Add returns false for a repeated key. Each part of a partial
                        // type still counts once, because each part has its own span.
                        if (!declarationKeys.Add((declDocument.FilePath, span.Start, span.Length))) continue;

                        var declText = await declDocument.GetTextAsync().ConfigureAwait(false);
                        var rel = ToRelativePath(declDocument.FilePath);
                        var startLine = declText.Lines.GetLineFromPosition(span.Start);
                        // Only the first line of the declaration is kept here; the full span goes
                        // into the block below.
                        decls.Add((rel, startLine.LineNumber + 1, startLine.ToString().Trim()));
                        declarationBlocks.Add(new SemanticCodeBlockDto
                        {
                            Kind = "Declaration",
                            Symbol = symbol.ToDisplayString(),
                            FilePath = rel,
                            StartLine = startLine.LineNumber + 1,
                            EndLine = declText.Lines.GetLineFromPosition(span.End).LineNumber + 1,
                            Text = SemanticNavigationEngine.FormatSpanWithLineNumbers(declText, span)
                        });
                    }
                }

                // The targets' own declarations are added first, so they are never crowded out by
                // implementations when the cap is reached.
                foreach (var symbol in targetSymbols)
                {
                    await AppendDeclarationBlocksAsync(symbol).ConfigureAwait(false);
                    if (decls.Count >= 120)
                    {
                        break;
                    }
                }

                // Implementations are searched only for an interface target and only while there
                // is still room under the cap.
                if (interfaceSymbolsForImplSearch.Count > 0 && decls.Count < 120)
                {
                    // The set keeps an implementing type from being appended more than once during
                    // the whole scan.
                    var seenImplTypes = new HashSet<INamedTypeSymbol>(SymbolEqualityComparer.Default);

                    foreach (var project in solution.Projects)
                    {
                        // Projects without a compilation are skipped. Types are enumerated from
                        // each project's own assembly namespace.
                        var compilation = await EnsureProjectCompilationAsync(project).ConfigureAwait(false);
                        if (compilation == null) continue;
                        foreach (var ifaceSym in interfaceSymbolsForImplSearch.Distinct(SymbolEqualityComparer.Default))
                        {
                        foreach (var type in SemanticNavigationEngine.EnumerateAllNamedTypes(compilation.Assembly.GlobalNamespace))
                        {
                            // Only classes and structs count as implementations; interfaces that
                            // extend the target are ignored.
                            if (!(type.TypeKind == TypeKind.Class || type.TypeKind == TypeKind.Struct))
                            {
                                continue;
                            }

                            // AllInterfaces includes interfaces inherited through base types, so a
                            // subclass of an implementing class also matches.
                            if (!type.AllInterfaces.Any(i => SymbolEqualityComparer.Default.Equals(i, ifaceSym)))
                            {
                                continue;
                            }

                            if (!seenImplTypes.Add(type))
                            {
                                continue;
                            }

                            await AppendDeclarationBlocksAsync(type).ConfigureAwait(false);
                            if (decls.Count >= 120)
                            {
                                break;
                            }

                            if (interfaceMemberForImplSearch != null)
                            {
                                // The implementing member may be declared on a base type. If it
                                // was already added, declarationKeys skips it. A null result means
                                // this type has no implementation, and nothing is added.
                                var impl = type.FindImplementationForInterfaceMember(interfaceMemberForImplSearch);
                                if (impl != null)
                                {
                                    await AppendDeclarationBlocksAsync(impl).ConfigureAwait(false);
                                    if (decls.Count >= 120)
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                            // Each enclosing loop repeats the cap check, because a break only
                            // leaves the innermost loop.
                            if (decls.Count >= 120)
                            {
                                break;
                            }
                        }

                        if (decls.Count >= 120)
                        {
                            break;
                        }
                    }
                }

                var blocks = new List<SemanticCodeBlockDto>();
                // References are deduplicated by file and span, because several targets can report
                // the same location.
                var referenceKeys = new HashSet<(string FilePath, int SpanStart, int SpanLength)>();
                var referenceCount = 0;

                foreach (var symbol in targetSymbols)
                {
                    // The results are grouped by definition. Only locations inside source files
                    // that map to a solution document with a path become blocks.
                    var referencesResult = await SymbolFinder.FindReferencesAsync(symbol, solution).ConfigureAwait(false);
                    var referencesList = referencesResult.ToList();
                    foreach (var referenceGroup in referencesList)
                    {
                        foreach (var location in referenceGroup.Locations)
                        {
                            if (!location.Location.IsInSource)
                            {
                                continue;
                            }

                            var refDocument = solution.GetDocument(location.Location.SourceTree);
                            if (refDocument?.FilePath == null)
                            {
                                continue;
                            }

                            if (!referenceKeys.Add((refDocument.FilePath, location.Location.SourceSpan.Start, location.Location.SourceSpan.Length)))
                            {
                                continue;
                            }

                            var refText = await refDocument.GetTextAsync().ConfigureAwait(false);
                            var line = refText.Lines.GetLineFromPosition(location.Location.SourceSpan.Start);
                            var lineNumber = line.LineNumber + 1;
                            // The column is 1-based, measured from the start of the line. A
                            // reference at position 104 on a line starting at 100 gives column 5.
                            var column = location.Location.SourceSpan.Start - line.Start + 1;
                            var contextStart = Math.Max(1, lineNumber - 5);
                            var contextEnd = Math.Min(refText.Lines.Count, lineNumber + 5);
                            var rendered =
                                $"Reference: {lineNumber}:{column}\n{SemanticNavigationEngine.FormatLineRangeWithLineNumbers(refText, contextStart, contextEnd)}";
                            {
                                // Symbol records the member name exactly as requested, untrimmed,
                                // or else the class's display string.
                                blocks.Add(new SemanticCodeBlockDto
                                {
                                    Kind = "Reference",
                                    Symbol = request.MemberName ?? classSymbol.ToDisplayString(),
                                    FilePath = ToRelativePath(refDocument.FilePath),
                                    StartLine = contextStart,
                                    EndLine = contextEnd,
                                    Text = rendered
                                });
                                referenceCount++;
                                // At 200 references this break leaves only the location loop. The
                                // group and symbol loops below check the count again to stop
                                // fully.
                                if (referenceCount >= 200)
                                {
                                    break;
                                }
                            }
                        }

                        if (referenceCount >= 200)
                        {
                            break;
                        }
                    }

                    if (referenceCount >= 200)
                    {
                        break;
                    }
                }

                // Exact duplicate tuples are dropped, and the list is sorted by path, ignoring
                // case, then by line. After this, only the count is used.
                decls = decls
                    .Distinct()
                    .OrderBy(r => r.FilePath, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.LineNumber)
                    .ToList();

                // Declarations and references are merged and sorted by path, then by start line.
                // OrderBy is stable, so on equal keys the declaration blocks stay ahead of the
                // references.
                blocks = declarationBlocks.Concat(blocks)
                    .OrderBy(b => b.FilePath, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(b => b.StartLine)
                    .ToList();

                var outputSb = new System.Text.StringBuilder();
                outputSb.AppendLine($"Class: {classSymbol.ToDisplayString()}");
                if (!string.IsNullOrWhiteSpace(request.MemberName))
                {
                    outputSb.AppendLine($"Member: {request.MemberName}");
                }
                if (declaredOn.Count > 0)
                {
                    outputSb.AppendLine($"Declared on: {string.Join(", ", declaredOn)} (inherited by {classSymbol.ToDisplayString()})");
                }
                // A trailing "+" marks a list that hit its cap. For example, 200 references print
                // as "References: 200+".
                outputSb.AppendLine($"Declarations: {decls.Count}{(decls.Count >= 120 ? "+" : string.Empty)}");
                outputSb.AppendLine($"References: {referenceCount}{(referenceCount >= 200 ? "+" : string.Empty)}");
                outputSb.AppendLine();
                outputSb.AppendLine("(Reference context returned in Blocks)");

                var output = outputSb.ToString().TrimEnd();

                // The summary is limited to Semantic_MaxOutputLines; the engine sets
                // truncationReason when lines are cut.
                var truncated = SemanticNavigationEngine.TruncateToMaxLines(output, Semantic_MaxOutputLines, out var truncationReason);
                // Either cap or a cut summary marks the result truncated. The reason prefers the
                // line-cut reason, then the declaration cap, then the reference cap.
                return new GetReferencesResponseDto
                {
                    Success = true,
                    OutputText = truncated,
                    Blocks = blocks,
                    IsTruncated = truncationReason != null || referenceCount >= 200 || decls.Count >= 120,
                    TruncationReason = truncationReason ??
                        (decls.Count >= 120 ? $"Declaration list exceeded {120} items." : null) ??
                        (referenceCount >= 200 ? $"Reference list exceeded {200} items." : null)
                };
            }).ConfigureAwait(false);

        return response;
    }

    /// <summary>
    /// Takes new file content either from a diff or from a whole replacement. It can return a
    /// preview without touching the disk. Otherwise it writes the file, records the path as
    /// resolved and regenerates dependent front-end files.
    /// </summary>
    [RequireAuthenticated]
    public async Task<UpdateFileResponseDto> UpdateFile(UpdateFileRequestDto request)
    {
        // The localizer is created outside the try block, so a failure here propagates instead of
        // becoming a failed response.
        var localizer = await _localizerFactory.CreateAsync();
        var response = new UpdateFileResponseDto { DryRun = request.DryRun };
        try
        {
            var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var filePath = Path.Combine(projectRoot, request.RelativeFilePath);
            // Only existing files can be updated; adding a file goes through AddNewFile.
            if (!File.Exists(filePath))
                throw new FileNotFoundException(localizer.T(LocalStringKey.Coding_SpecifiedFileDoesNotExist));

            // Files for which IsGeneratedTsFile returns true are rejected with a localized
            // explanation.
            if (IsGeneratedTsFile(request.RelativeFilePath))
                throw new InvalidOperationException(GetGeneratedFileMessage(localizer, request.RelativeFilePath));

            var originalContent = _fileSystemAccessor.ReadFile(filePath).Content;
            string updatedContent;

            // A non-blank UnifiedDiff wins even when NewContent is also set, and is applied to the
            // current disk content. NewContent is used only if it is not empty; an empty string
            // falls through to the error.
            if (!string.IsNullOrWhiteSpace(request.UnifiedDiff))
                updatedContent = _diffEngine.ApplyUnifiedDiff(originalContent, request.UnifiedDiff, request.RelativeFilePath);
            else if (!string.IsNullOrEmpty(request.NewContent))
                updatedContent = request.NewContent;
            else
                throw new InvalidOperationException(localizer.T(LocalStringKey.Coding_UpdateFileRequiresDiffOrContent));

            // A dry run returns the computed content without writing, recording or regenerating
            // anything.
            if (request.DryRun)
            {
                response.Success = true;
                response.PreviewContent = updatedContent;
                response.Message = string.Format(localizer.T(LocalStringKey.Coding_ValidatedDiff), request.RelativeFilePath);
                return response;
            }

            // Use user-edited content when provided (from the merge conflict UI), otherwise use the engine output
            var finalContent = request.UserEditedContent ?? updatedContent;
            // The file is written before regeneration, so the generator sees the new content.
            _fileSystemAccessor.WriteFile(filePath, finalContent);
            // Only the one updated path is passed to the git accessor's conflict-resolution
            // record.
            _gitAccessor.RecordConflictResolutions(projectRoot, new[] { request.RelativeFilePath });

            // Trigger regeneration
            var generationResult = await GenerateForFileAsync(new GenerateFrontEndFileFromBackendRequestDto
            {
                ProjectName = request.ProjectName,
                RelativeFilePath = request.RelativeFilePath
            });

            // Files changed by regeneration are returned to the caller and listed in the success
            // message.
            response.ChangedFiles.AddRange(generationResult.ChangedFiles);
            response.Success = true;
            response.Message = string.Format(localizer.T(LocalStringKey.Coding_FileUpdatedSuccessfully), request.RelativeFilePath);
            if (generationResult.ChangedFiles.Any())
                response.Message += " " + string.Format(localizer.T(LocalStringKey.Coding_RegeneratedFiles), string.Join(", ", generationResult.ChangedFiles));
        }
        catch (Exception exception)
        {
            // Every exception, including a missing file or a diff that fails to apply, becomes
            // Success false with the exception's message. PreviewContent then stays unset.
            response.Success = false;
            response.Message = exception.Message;
        }

        return response;
    }

    /// <summary>
    /// Creates a file that must not exist yet, records it through the git accessor and regenerates
    /// dependent front-end files. request.Content is written as given, with no check for emptiness.
    /// </summary>
    [RequireAuthenticated]
    public async Task<CSharpApiGenerationResultDto> AddNewFile(AddFileRequestDto request)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var result = new CSharpApiGenerationResultDto();
        try
        {
            var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var filePath = Path.Combine(projectRoot, request.RelativeFilePath);
            // An existing path is rejected, so this method never overwrites a file.
            if (File.Exists(filePath))
                throw new InvalidOperationException(localizer.T(LocalStringKey.Coding_FileAlreadyExists));

            if (IsGeneratedTsFile(request.RelativeFilePath))
                throw new InvalidOperationException(GetGeneratedFileMessage(localizer, request.RelativeFilePath));

            // Writing happens before the git record and the regeneration, which both expect the
            // file to be on disk.
            _fileSystemAccessor.WriteFile(filePath, request.Content);
            _gitAccessor.RecordConflictResolutions(projectRoot, new[] { request.RelativeFilePath });

            // Trigger regeneration
            var generationResult = await GenerateForFileAsync(new GenerateFrontEndFileFromBackendRequestDto
            {
                ProjectName = request.ProjectName,
                RelativeFilePath = request.RelativeFilePath
            });

            result.ChangedFiles.AddRange(generationResult.ChangedFiles);
            result.Message = string.Format(localizer.T(LocalStringKey.Coding_FileAddedSuccessfully), request.RelativeFilePath);
            if (generationResult.ChangedFiles.Any())
                result.Message += " " + string.Format(localizer.T(LocalStringKey.Coding_RegeneratedFiles), string.Join(", ", generationResult.ChangedFiles));

            // Success is set only after writing, regeneration and message building have all
            // completed.
            result.Success = true;
        }
        catch (Exception exception)
        {
            // Any failure, including one during regeneration after the file was written, is
            // reported as Success false with the exception's message.
            result.Success = false;
            result.Message = exception.Message;
        }

        return result;
    }
}
