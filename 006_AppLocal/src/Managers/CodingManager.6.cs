/*
 * Resolves an interface by name across every project of the solution and lists the classes and
 * structs that implement it, either as type headers or, when a method is named, as the
 * implementing method. The whole selector is tried as an interface name first, and only if nothing
 * matches is it split into an interface part and a method part and searched again. Matches are
 * de-duplicated. No match gives a plain message, several matches give one block group per match
 * with its own cap, and exactly one match gives a text summary plus blocks. Compilations come from
 * GetCachedCompilationAsync, and the solution is opened by the navigation engine from the root
 * directory stored on _global.
 */
using App.Local.Engines;
using App.Local.Utilities;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Dto.SemanticNavigation;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace App.Local.Managers
{
    public partial class CodingManager : IManagerService
    {
        /// <summary>
        /// Returns implementations of an interface, or of one of its methods, as numbered source
        /// blocks. Lookup misses are reported with Success true, while a missing name, or an
        /// ambiguous method in the single-match path, gives Success false.
        /// </summary>
        [RequireAuthenticated]
        public async Task<ListInterfaceImplementationsResponseDto> ListInterfaceImplementations(ListInterfaceImplementationsRequestDto request)
        {
            // The root directory is set on _global first, before the optional local project is
            // added and the solution path is read from the same object.
            _global.RootDir = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            AddOptionalLocalProjectIfExists(_global);

            var solutionPath = _global.GetSolutionFullPath();
            // All lookup runs inside the callback passed to WithSolutionAsync, and the callback's
            // return value is the response.
            return await _semanticNavigationEngine.WithSolutionAsync(solutionPath, async solution =>
            {
                var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            // A null Name becomes empty, so null, empty and whitespace-only names all return the
            // "Name is required" error.
            var selector = request.Name?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(selector))
            {
                return new ListInterfaceImplementationsResponseDto
                {
                    Success = false,
                    ErrorMessage = "Name is required."
                };
            }

            // On the first pass the whole selector is the interface name, and methodName stays
            // null unless the fallback below applies.
            var ifaceName = selector;
            string? methodName = null;
            var compilationCache = _semanticNavigationEngine.GetCompilationCacheSnapshot();

            var ifaceSymbols = new List<INamedTypeSymbol>();
            // Results from all projects are appended to one list, so the same symbol can appear
            // more than once; duplicates are removed further down. Projects whose compilation is
            // null are skipped.
            foreach (var project in solution.Projects)
            {
                var compilation = await GetCachedCompilationAsync(project).ConfigureAwait(false);
                if (compilation == null) continue;
                ifaceSymbols.AddRange(SemanticNavigationEngine.FindTypesByName(compilation, ifaceName)
                    .Where(t => t.TypeKind == TypeKind.Interface));
            }

            // The split is tried only when the whole selector names no interface. Its method part
            // is then used for the per-method lookup in both the multi-match and the single-match
            // paths.
            if (ifaceSymbols.Count == 0)
            {
                (string Interface, string? Method) split = SemanticNavigationEngine.SplitInterfaceSelector(selector);
                ifaceName = split.Interface;
                methodName = split.Method;

                foreach (var project in solution.Projects)
                {
                    var compilation = await GetCachedCompilationAsync(project).ConfigureAwait(false);
                    if (compilation == null) continue;
                    ifaceSymbols.AddRange(SemanticNavigationEngine.FindTypesByName(compilation, ifaceName)
                        .Where(t => t.TypeKind == TypeKind.Interface));
                }
            }

            var ifaceMatches = new List<INamedTypeSymbol>();
            // SymbolEqualityComparer.Default keeps the first occurrence of each symbol and
            // preserves the order in which symbols were found.
            var seenIface = new HashSet<ISymbol>(SymbolEqualityComparer.Default);
            foreach (var symbol in ifaceSymbols)
            {
                if (seenIface.Add(symbol))
                    ifaceMatches.Add(symbol);
            }

            // Not finding an interface counts as success with no blocks, and the message quotes
            // the selector as given rather than the split interface name.
            if (ifaceMatches.Count == 0)
            {
                return new ListInterfaceImplementationsResponseDto
                {
                    Success = true,
                    OutputText = $"Interface '{selector}' not found.",
                    Blocks = new List<SemanticCodeBlockDto>(),
                    IsTruncated = false,
                    TruncationReason = null
                };
            }

            // With several matches the output text holds only the summary line, and all detail
            // goes into blocks. Matches are sorted ordinally by display string, so the order of
            // blocks does not depend on project order.
            if (ifaceMatches.Count > 1)
            {
                var matches = ifaceMatches.OrderBy(s => s.ToDisplayString(), StringComparer.Ordinal).ToList();
                var sbMulti = new StringBuilder();
                sbMulti.AppendLine($"Found {matches.Count} matching symbols for '{selector}'. Showing results for each:");
                var blocksMulti = new List<SemanticCodeBlockDto>();
                var anyMultiTruncation = false;

                foreach (var match in matches)
                {
                    var (declDoc, declNode) = await SemanticNavigationEngine.FindDeclarationSyntaxAsync(solution, match).ConfigureAwait(false);
                    if (declDoc?.FilePath == null || declNode == null) continue;
                    var declText = await declDoc.GetTextAsync().ConfigureAwait(false);
                    // The header span runs from the start of the declaration, including its
                    // attributes and modifiers, through the opening brace. If the brace does not
                    // end after the declaration start, the whole node span is used instead.
                    var declHeaderSpan = declNode is TypeDeclarationSyntax typeDecl && typeDecl.OpenBraceToken.Span.End > typeDecl.SpanStart
                        ? TextSpan.FromBounds(typeDecl.SpanStart, typeDecl.OpenBraceToken.Span.End)
                        : declNode.Span;
                    blocksMulti.Add(new SemanticCodeBlockDto
                    {
                        Kind = "MatchHeader",
                        Symbol = match.ToDisplayString(),
                        FilePath = ToRelativeFilePath(declDoc.FilePath),
                        StartLine = declText.Lines.GetLineFromPosition(declHeaderSpan.Start).LineNumber + 1,
                        EndLine = declText.Lines.GetLineFromPosition(declHeaderSpan.End).LineNumber + 1,
                        Text = SemanticNavigationEngine.FormatSpanWithLineNumbers(declText, declHeaderSpan)
                    });

                    // Method resolution happens per match. A missing or ambiguous method adds a
                    // note block and continues with the next match instead of ending the request.
                    IMethodSymbol? ifaceMethodForMatch = null;
                    if (!string.IsNullOrWhiteSpace(methodName))
                    {
                        var methods = ResolveInterfaceMethodSymbols(match, methodName);
                        if (methods.Count == 0)
                        {
                            blocksMulti.Add(new SemanticCodeBlockDto
                            {
                                Kind = "MatchNoResults",
                                Symbol = match.ToDisplayString(),
                                FilePath = string.Empty,
                                StartLine = 0,
                                EndLine = 0,
                                Text = $"Interface method '{methodName}' not found."
                            });
                            continue;
                        }

                        if (methods.Count > 1)
                        {
                            blocksMulti.Add(new SemanticCodeBlockDto
                            {
                                Kind = "MatchNoResults",
                                Symbol = match.ToDisplayString(),
                                FilePath = string.Empty,
                                StartLine = 0,
                                EndLine = 0,
                                Text = "Interface method is ambiguous. Provide a more specific selector. Candidates:\n"
                                    + string.Join("\n", methods.Select(m => m.ToDisplayString()))
                            });
                            continue;
                        }

                        ifaceMethodForMatch = methods[0];
                    }

                    // The implementation counter and limit flag are reset for each match, so
                    // Semantic_MaxInterfaceImpls caps each match separately.
                    var implCountLocal = 0;
                    bool implLimitReachedLocal = false;
                    foreach (var project in solution.Projects)
                    {
                        var compilation = await GetCachedCompilationAsync(project).ConfigureAwait(false);
                        if (compilation == null) continue;

                        // AllInterfaces also contains interfaces inherited through base types and
                        // base interfaces, so indirect implementers are listed too.
                        foreach (var type in SemanticNavigationEngine.FindAllTypes(compilation)
                            .Where(t => (t.TypeKind == TypeKind.Class || t.TypeKind == TypeKind.Struct)
                                && t.AllInterfaces.Any(intf => SymbolEqualityComparer.Default.Equals(intf, match))))
                        {
                            // The cap is checked before a block is added, so the flag is set only
                            // when a further implementing type exists. For example, with a cap of
                            // 3 and four implementers, three blocks are added and the fourth sets
                            // the flag, while exactly three implementers leave it unset, even
                            // across project boundaries.
                            if (implCountLocal >= Semantic_MaxInterfaceImpls)
                            {
                                implLimitReachedLocal = true;
                                break;
                            }

                            if (ifaceMethodForMatch == null)
                            {
                                var (impDoc, impNode) = await SemanticNavigationEngine.FindDeclarationSyntaxAsync(solution, type).ConfigureAwait(false);
                                // This continue skips the increment below, so types without source
                                // count neither toward the cap nor toward avoiding the "No
                                // implementations found" note.
                                if (impDoc?.FilePath == null || impNode == null) continue;
                                var impText = await impDoc.GetTextAsync().ConfigureAwait(false);
                                var impHeaderSpan = impNode is TypeDeclarationSyntax impTypeDecl && impTypeDecl.OpenBraceToken.Span.End > impTypeDecl.SpanStart
                                    ? TextSpan.FromBounds(impTypeDecl.SpanStart, impTypeDecl.OpenBraceToken.Span.End)
                                    : impNode.Span;
                                blocksMulti.Add(new SemanticCodeBlockDto
                                {
                                    Kind = "Implementation",
                                    Symbol = type.ToDisplayString(),
                                    FilePath = ToRelativeFilePath(impDoc.FilePath),
                                    StartLine = impText.Lines.GetLineFromPosition(impHeaderSpan.Start).LineNumber + 1,
                                    EndLine = impText.Lines.GetLineFromPosition(impHeaderSpan.End).LineNumber + 1,
                                    Text = SemanticNavigationEngine.FormatSpanWithLineNumbers(impText, impHeaderSpan)
                                });
                            }
                            else
                            {
                                // A type that declares the interface but yields no method
                                // implementation for it is skipped and not counted.
                                var implMember = type.FindImplementationForInterfaceMember(ifaceMethodForMatch) as IMethodSymbol;
                                if (implMember == null) continue;

                                var (implDoc, implNode) = await SemanticNavigationEngine.FindDeclarationSyntaxAsync(solution, implMember).ConfigureAwait(false);
                                if (implDoc?.FilePath == null) continue;
                                // Only method declarations are shown. FullSpan also covers leading
                                // and trailing trivia, so doc comments directly above the method
                                // are included in the block.
                                var implMethodDecl = implNode as MethodDeclarationSyntax;
                                if (implMethodDecl == null) continue;
                                var implText = await implDoc.GetTextAsync().ConfigureAwait(false);
                                blocksMulti.Add(new SemanticCodeBlockDto
                                {
                                    Kind = "InterfaceImplementation",
                                    Symbol = implMember.ToDisplayString(),
                                    FilePath = ToRelativeFilePath(implDoc.FilePath),
                                    StartLine = implText.Lines.GetLineFromPosition(implMethodDecl.FullSpan.Start).LineNumber + 1,
                                    EndLine = implText.Lines.GetLineFromPosition(implMethodDecl.FullSpan.End).LineNumber + 1,
                                    Text = SemanticNavigationEngine.FormatSpanWithLineNumbers(implText, implMethodDecl.FullSpan)
                                });
                            }

                            implCountLocal++;
                        }

                        // The break above only leaves the type loop, so this check stops the
                        // project loop as well once the cap is hit.
                        if (implLimitReachedLocal)
                        {
                            break;
                        }
                    }

                    // A zero count also covers the case where every implementing type was skipped
                    // for lacking source or a matching method.
                    if (implCountLocal == 0)
                    {
                        blocksMulti.Add(new SemanticCodeBlockDto
                        {
                            Kind = "MatchNoResults",
                            Symbol = match.ToDisplayString(),
                            FilePath = string.Empty,
                            StartLine = 0,
                            EndLine = 0,
                            Text = "No implementations found."
                        });
                    }
                    else if (implLimitReachedLocal)
                    {
                        // One capped match is enough to mark the whole response as truncated.
                        anyMultiTruncation = true;
                        blocksMulti.Add(new SemanticCodeBlockDto
                        {
                            Kind = "MatchNoResults",
                            Symbol = match.ToDisplayString(),
                            FilePath = string.Empty,
                            StartLine = 0,
                            EndLine = 0,
                            Text = $"Implementation list exceeded {Semantic_MaxInterfaceImpls} items."
                        });
                    }
                }

                // Output text is not line-truncated here, unlike the single-match path.
                return new ListInterfaceImplementationsResponseDto
                {
                    Success = true,
                    OutputText = sbMulti.ToString().TrimEnd(),
                    Blocks = blocksMulti,
                    IsTruncated = anyMultiTruncation,
                    TruncationReason = anyMultiTruncation ? $"Implementation list exceeded {Semantic_MaxInterfaceImpls} items for at least one interface match." : null
                };
            }

            // From here exactly one interface matched.
            var ifaceSym = ifaceMatches[0];

            IMethodSymbol? ifaceMethod = null;
            // Unlike the multi-match path, a missing method still returns Success true with
            // explanatory text, but an ambiguous method returns Success false and lists the
            // candidates.
            if (!string.IsNullOrWhiteSpace(methodName))
            {
                    var methods = ResolveInterfaceMethodSymbols(ifaceSym, methodName);
                if (methods.Count == 0)
                {
                    var text = SemanticNavigationEngine.BuildMemberNotFoundText(ifaceSym, methodName, "Interface method");
                    return new ListInterfaceImplementationsResponseDto
                    {
                        Success = true,
                        OutputText = text,
                        Blocks = new List<SemanticCodeBlockDto>(),
                        IsTruncated = false,
                        TruncationReason = null
                    };
                }

                if (methods.Count > 1)
                {
                    return new ListInterfaceImplementationsResponseDto
                    {
                        Success = false,
                        ErrorMessage = "Interface method is ambiguous. Provide a more specific selector. Candidates:\n"
                            + string.Join("\n", methods.Select(m => m.ToDisplayString()))
                    };
                }

                ifaceMethod = methods[0];
            }

            // The text summary names each implementer, while the blocks carry the source spans.
            var sb = new StringBuilder();
            sb.AppendLine($"Interface: {ifaceSym.ToDisplayString()}");
            if (ifaceMethod != null)
            {
                sb.AppendLine($"Method: {ifaceMethod.Name}");
            }

            var blocks = new List<SemanticCodeBlockDto>();
            var implCount = 0;
            foreach (var project in solution.Projects)
            {
                var compilation = await GetCachedCompilationAsync(project).ConfigureAwait(false);
                if (compilation == null) continue;

                // Only types declared in the project's own assembly are walked, starting from its
                // global namespace, so types from referenced assemblies are not listed.
                foreach (var type in SemanticNavigationEngine.EnumerateAllNamedTypes(compilation.Assembly.GlobalNamespace)
                    .Where(t => (t.TypeKind == TypeKind.Class || t.TypeKind == TypeKind.Struct)
                        && t.AllInterfaces.Any(intf => SymbolEqualityComparer.Default.Equals(intf, ifaceSym))))
                {
                    // Every implementing type counts toward the cap here, including those without
                    // source or without an implementing method, and each gets an "Implementation:"
                    // line.
                    if (implCount >= Semantic_MaxInterfaceImpls)
                        break;

                    sb.AppendLine();
                    sb.AppendLine($"Implementation: {type.ToDisplayString()}");

                    // Without a method selector, a header block is added only when source for the
                    // type is found, but the text line above is written either way.
                    if (ifaceMethod == null)
                    {
                        var (declDoc, declNode) = await SemanticNavigationEngine.FindDeclarationSyntaxAsync(solution, type).ConfigureAwait(false);
                        if (declDoc?.FilePath != null && declNode != null)
                        {
                            var declText = await declDoc.GetTextAsync().ConfigureAwait(false);
                            var declHeaderSpan = declNode is TypeDeclarationSyntax typeDecl && typeDecl.OpenBraceToken.Span.End > typeDecl.SpanStart
                                ? TextSpan.FromBounds(typeDecl.SpanStart, typeDecl.OpenBraceToken.Span.End)
                                : declNode.Span;
                            blocks.Add(new SemanticCodeBlockDto
                            {
                                Kind = "Implementation",
                                Symbol = type.ToDisplayString(),
                                FilePath = ToRelativeFilePath(declDoc.FilePath),
                                StartLine = declText.Lines.GetLineFromPosition(declHeaderSpan.Start).LineNumber + 1,
                                EndLine = declText.Lines.GetLineFromPosition(declHeaderSpan.End).LineNumber + 1,
                                Text = SemanticNavigationEngine.FormatSpanWithLineNumbers(declText, declHeaderSpan)
                            });
                        }
                    }
                    else
                    {
                        // An implementation that is not a method is treated the same as no
                        // implementation: only a note line is written and no block is added.
                        var impl = type.FindImplementationForInterfaceMember(ifaceMethod);
                        var implMethod = impl as IMethodSymbol;
                        if (implMethod == null)
                        {
                            sb.AppendLine("No implementing member found for the requested interface method.");
                        }
                        else
                        {
                            var ifaceMethodForMatch = implMethod;
                            var (declDoc, declNode) = await SemanticNavigationEngine.FindDeclarationSyntaxAsync(solution, ifaceMethodForMatch).ConfigureAwait(false);
                            // A block is produced only when the declaration is a method
                            // declaration. Otherwise the text records the mapping with a "(no
                            // source)" marker.
                            if (declDoc is not null && declNode is MethodDeclarationSyntax methodDecl)
                            {
                                sb.AppendLine($"Implements: {ifaceMethod.ToDisplayString()} -> {ifaceMethodForMatch.ToDisplayString()}");
                                sb.AppendLine($"File: {ToRelativeFilePath(declDoc.FilePath)}");
                                var declText = await declDoc.GetTextAsync().ConfigureAwait(false);
                                var formatted = SemanticNavigationEngine.FormatSpanWithLineNumbers(declText, methodDecl.FullSpan);
                                blocks.Add(new SemanticCodeBlockDto
                                {
                                    Kind = "InterfaceImplementation",
                                    Symbol = ifaceMethodForMatch.ToDisplayString(),
                                    FilePath = ToRelativeFilePath(declDoc.FilePath),
                                    StartLine = declText.Lines.GetLineFromPosition(methodDecl.FullSpan.Start).LineNumber + 1,
                                    EndLine = declText.Lines.GetLineFromPosition(methodDecl.FullSpan.End).LineNumber + 1,
                                    Text = formatted
                                });
                            }
                            else
                            {
                                sb.AppendLine($"Implements: {ifaceMethod.ToDisplayString()} -> {ifaceMethodForMatch.ToDisplayString()} (no source)");
                            }
                        }
                    }

                    implCount++;
                }

                // This stops the project loop once the per-type loop has reached the cap.
                if (implCount >= Semantic_MaxInterfaceImpls)
                    break;
            }

            var text2 = sb.ToString().TrimEnd();
            // Line truncation applies only to OutputText, and blocks are returned in full. The
            // line-truncation reason takes precedence over the cap message when both apply.
            var truncated = SemanticNavigationEngine.TruncateToMaxLines(text2, Semantic_MaxOutputLines, out var truncationReason);
            return new ListInterfaceImplementationsResponseDto
            {
                Success = true,
                OutputText = truncated,
                Blocks = blocks,
                IsTruncated = truncationReason != null || implCount >= Semantic_MaxInterfaceImpls,
                TruncationReason = truncationReason ?? (implCount >= Semantic_MaxInterfaceImpls ? $"Implementation list exceeded {Semantic_MaxInterfaceImpls} items." : null)
            };
            }).ConfigureAwait(false);
        }
    }
}
