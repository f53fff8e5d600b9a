/*
 * Answers a call-stack request for one method. It resolves the named class and method in the
 * loaded solution, then follows the calls that method makes, collecting their source text, the
 * types they use and, for some manager classes, matching lines from the front-end source tree.
 * When the class name matches several types, it instead returns a summary plus a header block and
 * a start-method block for each of up to five types, without following any calls. In the
 * single-match path, blocks build up in one list through a breadth-first walk limited by depth and
 * node count, a type-definition pass and an optional text search. They are then deduplicated and
 * grouped, and adjacent one-line call blocks are merged. The caller receives one CallStack block
 * whose text holds every gathered block under group titles, with truncation flagged only when the
 * node limit stops the walk.
 */
using App.Local.Utilities;
using App.ServiceInvoker.Attributes;
using Contracts.Dto.SemanticNavigation;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Serilog;
using static App.Local.Engines.SemanticNavigationEngine;

namespace App.Local.Managers
{
    public partial class CodingManager
    {
        /// <summary>
        /// Not-found and ambiguous input come back as a response DTO rather than an exception, with
        /// Success false, except in the multi-class branch, which reports such cases as blocks
        /// inside a successful response.
        /// </summary>
        [RequireAuthenticated]
        public async Task<ReadCallStackResponseDto> ReadCallStack(ReadCallStackRequestDto request)
        {
            // Sets this request's project root on the shared _global instance before
            // AddOptionalLocalProjectIfExists and GetSolutionFullPath run, so both work from this
            // project's root.
            _global.RootDir = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            AddOptionalLocalProjectIfExists(_global);

            var solutionPath = _global.GetSolutionFullPath();
            // Everything below runs inside the callback with the loaded solution, and the response
            // the callback returns becomes result.
            var result = await _semanticNavigationEngine.WithSolutionAsync(solutionPath, async solution =>
            {
                // This root is used only to turn absolute document paths into the relative paths
                // shown in blocks and messages.
                var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);

                // Methods named MethodName declared on the class; a MethodSignature such as
                // "Save(string, int)" narrows overloads through the engine's selector match.
                async Task<List<(Document, MethodDeclarationSyntax, IMethodSymbol)>> FindMethodCandidatesInClassAsync(
                    INamedTypeSymbol classSymbol, string methodName, string? methodSignature)
                {
                    // Gets every declaration of methodName on the class as document, syntax and
                    // symbol triples; with no signature given all of them are returned, so
                    // overloads come back as several candidates.
                    var declared = await FindMethodDeclarationsAsync(solution, classSymbol, methodName).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(methodSignature))
                        return declared.Select(d => (d.doc, d.decl, d.symbol)).ToList();
                    // Example for MethodName Load: signature "int, bool" becomes "Load(int,
                    // bool)", and "Other(int)" becomes "Load(int)", because any text before the
                    // parenthesis is replaced by the method name.
                    var selector = methodSignature.Contains('(') ? methodName + methodSignature[methodSignature.IndexOf('(')..] : methodName + "(" + methodSignature + ")";
                    // Filtering runs over declared, so the kept candidates stay in declaration
                    // order; symbols are compared with SymbolEqualityComparer.Default.
                    var selected = FindMethodsBySelector(declared.Select(d => d.symbol), selector);
                    return declared
                        .Where(d => selected.Contains(d.symbol, SymbolEqualityComparer.Default))
                        .Select(d => (d.doc, d.decl, d.symbol))
                        .ToList();
                }

                // 1) Find class
                var classCandidates = await FindClassCandidatesAsync(solution, request.ClassName).ConfigureAwait(false);
                // No type matched ClassName, so the request fails before any method lookup.
                if (classCandidates.Count == 0)
                {
                    return new ReadCallStackResponseDto { Success = false, Message = "Class not found." };
                }

                // Several types share the name: each is reported on its own and no call walk
                // happens in this branch.
                if (classCandidates.Count > 1)
                {
                    var matchBlocks = new List<SemanticCodeBlockDto>();
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine($"Found {classCandidates.Count} matching symbols for '{request.ClassName}'. Showing results for each:");

                    // An ordinal sort on the display string keeps the shown subset and its order
                    // the same between runs.
                    var sortedClassCandidates = classCandidates
                        .OrderBy(c => c.Item3.ToDisplayString(), StringComparer.Ordinal)
                        .ToList();

                    // At most five types are detailed; for example seven matches give shown=5 and
                    // omitted=2, which also sets IsTruncated in the response.
                    var shown = sortedClassCandidates.Take(5).ToList();
                    var omitted = sortedClassCandidates.Count - shown.Count;
                    if (omitted > 0)
                    {
                        sb.AppendLine($"(Showing first {shown.Count}; omitted {omitted} more.)");
                    }

                    foreach (var candidate in shown)
                    {
                        // Relative path of the type's declaring document; a null FilePath is
                        // treated as an empty path.
                        var displayFilePath = PathUtility.NormalizePath(Path.GetRelativePath(projectRoot, candidate.Item1.FilePath ?? ""));

                        // The method lookup repeats for each type, using the same name and
                        // signature filter as the single-type path.
                        var methodCandidates = await FindMethodCandidatesInClassAsync(candidate.Item3, request.MethodName, request.MethodSignature).ConfigureAwait(false);
                        // Method absent on this type: a placeholder block with lines set to zero
                        // is added and the loop moves to the next type.
                        if (methodCandidates.Count == 0)
                        {
                            matchBlocks.Add(new SemanticCodeBlockDto
                            {
                                Kind = "MatchNoResults",
                                Symbol = candidate.Item3.ToDisplayString(),
                                FilePath = displayFilePath,
                                StartLine = 0,
                                EndLine = 0,
                                Text = $"Method '{request.MethodName}' not found."
                            });
                            continue;
                        }

                        // Overloads remain after filtering, so each is listed as "path:line
                        // display" instead of one being chosen, and the loop moves on.
                        if (methodCandidates.Count > 1)
                        {
                            var optionLines = new List<string>();
                            foreach (var cand in methodCandidates)
                            {
                                var docSourceText = await cand.Item1.GetTextAsync().ConfigureAwait(false);
                                var sLine = docSourceText.Lines.GetLineFromPosition(cand.Item2.SpanStart);
                                // Roslyn line numbers are zero-based; adding one gives the 1-based
                                // lines used everywhere in the output.
                                var sLineNum = sLine.LineNumber + 1;

                                optionLines.Add($"{PathUtility.NormalizePath(Path.GetRelativePath(projectRoot, cand.Item1.FilePath ?? ""))}:{sLineNum} {cand.Item3.ToDisplayString()}");
                            }

                            matchBlocks.Add(new SemanticCodeBlockDto
                            {
                                Kind = "MatchNoResults",
                                Symbol = candidate.Item3.ToDisplayString(),
                                FilePath = displayFilePath,
                                StartLine = 0,
                                EndLine = 0,
                                Text = $"Method name is ambiguous. Provide methodSignature. Candidates:\n{string.Join("\n", optionLines)}"
                            });
                            continue;
                        }

                        // Exactly one method remains, so the type header and the method's full
                        // text are emitted for this type.
                        var (methodDoc, selectedMethodDecl, selectedMethodSymbol) = methodCandidates[0];

                        var srcText = await candidate.Item1.GetTextAsync().ConfigureAwait(false);
                        // The header span runs from the type declaration's start to the end of its
                        // opening brace, leaving the members out; if that end is not past the
                        // start, the whole declaration span is used instead.
                        var spanStart = candidate.Item2.OpenBraceToken.Span.End;
                        var typeDeclSpan = (spanStart > candidate.Item2.SpanStart)
                            ? TextSpan.FromBounds(candidate.Item2.SpanStart, spanStart)
                            : candidate.Item2.Span;

                        // The line range comes from the same span passed to
                        // FormatSpanWithLineNumbers, so the reported numbers match the text.
                        matchBlocks.Add(new SemanticCodeBlockDto
                        {
                            Kind = "MatchHeader",
                            Symbol = candidate.Item3.ToDisplayString(),
                            FilePath = displayFilePath,
                            StartLine = srcText.Lines.GetLineFromPosition(typeDeclSpan.Start).LineNumber + 1,
                            EndLine = srcText.Lines.GetLineFromPosition(typeDeclSpan.End).LineNumber + 1,
                            Text = FormatSpanWithLineNumbers(srcText, typeDeclSpan)
                        });

                        var methodSourceText = await methodDoc.GetTextAsync().ConfigureAwait(false);
                        // FullSpan includes leading and trailing trivia, so comments directly
                        // above the method are part of the block.
                        var fullText = FormatSpanWithLineNumbers(methodSourceText, selectedMethodDecl.FullSpan);

                        matchBlocks.Add(new SemanticCodeBlockDto
                        {
                            Kind = "StartMethod",
                            Symbol = selectedMethodSymbol.ToDisplayString(),
                            FilePath = PathUtility.NormalizePath(Path.GetRelativePath(projectRoot, methodDoc.FilePath ?? "")),
                            StartLine = methodSourceText.Lines.GetLineFromPosition(selectedMethodDecl.FullSpan.Start).LineNumber + 1,
                            EndLine = methodSourceText.Lines.GetLineFromPosition(selectedMethodDecl.FullSpan.End).LineNumber + 1,
                            Text = fullText
                        });
                    }

                    // The summary block comes first, followed by the per-type blocks in sorted
                    // order.
                    return new ReadCallStackResponseDto
                    {
                        Success = true,
                        Blocks = new List<SemanticCodeBlockDto>
                        {
                            new SemanticCodeBlockDto
                            {
                                Kind = "Summary",
                                Symbol = request.ClassName,
                                FilePath = string.Empty,
                                StartLine = 0,
                                EndLine = 0,
                                Text = sb.ToString().TrimEnd()
                            }
                        }
                        .Concat(matchBlocks)
                        .ToList(),

                        IsTruncated = omitted > 0,
                        TruncationReason = omitted > 0 ? "Too many matches; truncated to first 5." : null
                    };
                }

                // With a single matching type, the call walk starts from its one matching method.
                var classSymbol = classCandidates[0].Item3;
                // 2) Find method
                var methodCandidates2 = await FindMethodCandidatesInClassAsync(classSymbol, request.MethodName, request.MethodSignature).ConfigureAwait(false);
                if (methodCandidates2.Count == 0)
                {
                    return new ReadCallStackResponseDto { Success = false, Message = $"Method '{request.MethodName}' not found on class '{classSymbol.ToDisplayString()}'." };
                }

                // Unlike the multi-type branch, ambiguity here fails the whole request.
                if (methodCandidates2.Count > 1)
                {
                    var optionLines = new List<string>();
                    foreach (var cand in methodCandidates2)
                    {
                        var dto = await cand.Item1.GetTextAsync().ConfigureAwait(false);
                        var sLine = dto.Lines.GetLineFromPosition(cand.Item2.SpanStart);
                        var sLineNum = sLine.LineNumber + 1;
                        optionLines.Add($"{PathUtility.NormalizePath(Path.GetRelativePath(projectRoot, cand.Item1.FilePath ?? ""))}:{sLineNum} {cand.Item3.ToDisplayString()}");
                    }

                    return new ReadCallStackResponseDto
                    {
                        Success = false,
                        Message = $"Method name is ambiguous. Provide methodSignature. Candidates:\n{string.Join("\n", optionLines)}"
                    };
                }

                var (doc, methodDecl, methodSymbol) = methodCandidates2[0];
                
                // The start document's semantic model is needed to resolve the types used in the
                // method body.
                var semanticModel = await doc.GetSemanticModelAsync().ConfigureAwait(false);
                if (semanticModel is null)
                {
                    return new ReadCallStackResponseDto { Success = false, ErrorMessage = "Unable to create semantic model." };
                }

                // visited holds the fully qualified names of methods already expanded;
                // neededTypeDefs gathers referenced types, with duplicates kept until the later
                // Distinct; blocks is the working list that every later step reads and rewrites.
                var visited = new HashSet<string>(StringComparer.Ordinal);
                var neededTypeDefs = new List<INamedTypeSymbol>();
                var blocks = new List<SemanticCodeBlockDto>();
                // Set only when the node limit stops the walk; it drives IsTruncated.
                var reachedNodeLimit = false;

                // 3) Add start method text block
                {
                    var sourceText = await doc.GetTextAsync().ConfigureAwait(false);
                    var fullText = FormatSpanWithLineNumbers(sourceText, methodDecl.FullSpan);

                    blocks.Add(new SemanticCodeBlockDto
                    {
                        Kind = "StartMethod",
                        Symbol = methodSymbol.ToDisplayString(),
                        FilePath = PathUtility.NormalizePath(Path.GetRelativePath(projectRoot, doc.FilePath ?? "")),
                        StartLine = sourceText.Lines.GetLineFromPosition(methodDecl.FullSpan.Start).LineNumber + 1,
                        EndLine = sourceText.Lines.GetLineFromPosition(methodDecl.FullSpan.End).LineNumber + 1,
                        Text = fullText
                    });
                }

                // 4) Collect signature and body types used by start method
                CollectSignatureTypes(methodSymbol, neededTypeDefs);
                // Types from the start method's signature and body seed the type list before any
                // callee adds to it.
                CollectBodyTypes(methodDecl, semanticModel, neededTypeDefs);

                // 5) BFS over calls up to depth 3
                var queue = new Queue<(Document Doc, SyntaxNode Decl, IMethodSymbol Symbol, int Depth)>();
                // The start method enters the queue at depth 0.
                queue.Enqueue((doc, methodDecl, methodSymbol, 0));

                var nodeCount = 0;
                var propertyAccesses = new List<(string Symbol, string FilePath, int Line)>();

                while (queue.Count > 0)
                {
                    var cur = queue.Dequeue();
                    // Depth is checked on dequeue. Entries at depths 0, 1 and 2 are expanded,
                    // while callees found at depth 2 are enqueued at depth 3 and shown as Call
                    // blocks but never expanded, so calls appear up to three levels below the
                    // start.
                    if (cur.Depth >= 3)
                    {
                        continue;
                    }

                    // A declaration whose document yields no semantic model is dropped without
                    // being expanded.
                    var curSemanticModel = await cur.Doc.GetSemanticModelAsync().ConfigureAwait(false);
                    if (curSemanticModel is null)
                    {
                        continue;
                    }

                    // The visited check also happens on dequeue, so a method called from several
                    // places can get several Call blocks before it is expanded once; those
                    // duplicates share kind, symbol, file and lines, and step 7 removes them.
                    var scopeKey = cur.Symbol.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                    if (!visited.Add(scopeKey))
                    {
                        continue;
                    }

                    // Each call site in the current declaration is paired with the method symbol
                    // it binds to.
                    foreach ((SyntaxNode CallSite, IMethodSymbol Target) callTarget in EnumerateCallableTargets(cur.Decl, curSemanticModel))
                    {
                        var callSite = callTarget.CallSite;
                        var target = callTarget.Target;

                        // Property accessors are recorded with their file and 1-based line, but
                        // they are not turned into Call blocks or followed.
                        if (target.MethodKind == MethodKind.PropertyGet || target.MethodKind == MethodKind.PropertySet)
                        {
                            var curText = await cur.Doc.GetTextAsync().ConfigureAwait(false);
                            var callLine = curText.Lines.GetLineFromPosition(callSite.Span.Start).LineNumber + 1;
                            propertyAccesses.Add((target.ToDisplayString(), PathUtility.NormalizePath(Path.GetRelativePath(projectRoot, cur.Doc.FilePath ?? "")), callLine));
                            continue;
                        }

                        // Calls bound to an interface member are skipped, so the walk does not
                        // reach implementations through interface calls.
                        if (target.ContainingType?.TypeKind == TypeKind.Interface)
                        {
                            continue;
                        }

                        // The limit is checked before the call is resolved. Hitting it marks the
                        // result truncated and ends this caller's loop, and the check after the
                        // loop then ends the whole walk.
                        if (nodeCount >= Semantic_MaxCallStackNodes)
                        {
                            reachedNodeLimit = true;
                            break;
                        }

                        Document? targetDoc = null;
                        SyntaxNode? targetDecl = null;
                        string? lastFindError = null;

                        // Each fallback symbol is tried in order, and the first that resolves to a
                        // source declaration without error is kept; if none does, the call is
                        // skipped and nothing is added for it.
                        foreach (var fallback in EnumerateMethodSymbolFallbacks(target))
                        {
                            var (resolvedDoc, resolvedDecl, findError) = await FindSourceCallableDeclarationAsync(solution, fallback).ConfigureAwait(false);
                            if (findError is null && resolvedDoc is not null && resolvedDecl is not null)
                            {
                                targetDoc = resolvedDoc;
                                targetDecl = resolvedDecl;
                                lastFindError = null;
                                break;
                            }

                            lastFindError = findError;
                        }

                        if (lastFindError is not null || targetDoc is null || targetDecl is null)
                        {
                            continue;
                        }

                        var targetText = await targetDoc.GetTextAsync().ConfigureAwait(false);
                        // The callee's full declaration text, trivia included, becomes a Call
                        // block.
                        var textOfSpan = FormatSpanWithLineNumbers(targetText, targetDecl.FullSpan);

                        blocks.Add(new SemanticCodeBlockDto
                        {
                            Kind = "Call",
                            Symbol = target.ToDisplayString(),
                            FilePath = PathUtility.NormalizePath(Path.GetRelativePath(projectRoot, targetDoc.FilePath ?? "")),
                            StartLine = targetText.Lines.GetLineFromPosition(targetDecl.FullSpan.Start).LineNumber + 1,
                            EndLine = targetText.Lines.GetLineFromPosition(targetDecl.FullSpan.End).LineNumber + 1,
                            Text = textOfSpan
                        });

                        // The callee's signature and body types join the type list; a null
                        // semantic model only skips the body types.
                        CollectSignatureTypes(target, neededTypeDefs);
                        var targetSemanticModel = await targetDoc.GetSemanticModelAsync().ConfigureAwait(false);
                        if (targetSemanticModel is not null)
                        {
                            CollectBodyTypes(targetDecl, targetSemanticModel, neededTypeDefs);
                        }

                        // nodeCount rises once per enqueued callee, and each enqueue follows one
                        // Call block, so the limit caps the Call blocks the walk adds.
                        queue.Enqueue((targetDoc, targetDecl, target, cur.Depth + 1));
                        nodeCount += 1;
                    }

                    if (nodeCount >= Semantic_MaxCallStackNodes)
                    {
                        break;
                    }
                }

                // Types are deduplicated by symbol, kept only if they have a source location, then
                // capped at Semantic_MaxTypeDefinitions in collection order: the start method's
                // types first, then callees' types in walk order.
                var typeSymbols = neededTypeDefs
                    .Distinct(SymbolEqualityComparer.Default)
                    .Where(s => s.Locations.Any(l => l.IsInSource))
                    .Take(Semantic_MaxTypeDefinitions)
                    .ToList();

                foreach (var t in typeSymbols)
                {
                    // Types whose declaration document has no file path, or whose syntax isn't
                    // found, are skipped.
                    var (tDoc, tDecl) = await FindDeclarationSyntaxAsync(solution, t).ConfigureAwait(false);
                    if (tDoc?.FilePath is null || tDecl is null)
                    {
                        continue;
                    }

                    var src = await tDoc.GetTextAsync().ConfigureAwait(false);
                    var span = tDecl.FullSpan;
                    var text = FormatSpanWithLineNumbers(src, span);

                    blocks.Add(new SemanticCodeBlockDto
                    {
                        Kind = "TypeDefinition",
                        Symbol = t.ToDisplayString(),
                        FilePath = PathUtility.NormalizePath(Path.GetRelativePath(projectRoot, tDoc.FilePath ?? "")),
                        StartLine = src.Lines.GetLineFromPosition(span.Start).LineNumber + 1,
                        EndLine = src.Lines.GetLineFromPosition(span.End).LineNumber + 1,
                        Text = text
                    });
                }

                var isNodeLimitReached = reachedNodeLimit;
                // Truncation reports only the node limit; the type-definition cap and the
                // front-end match cap do not set it.
                var truncationReason = reachedNodeLimit
                    ? $"Call expansion exceeded maxNodes={Semantic_MaxCallStackNodes}."
                    : null;

                // 6) BFF Expansion: If this is a workbench Manager, find frontend usages in react-app
                try
                {
                    // The check uses the start method's document path, so the class counts only
                    // when that file's relative path contains Services/App.Api/Managers/ and the
                    // class name ends in Manager.
                    var currentFilePath = PathUtility.NormalizePath(Path.GetRelativePath(projectRoot, doc.FilePath ?? ""));
                    var isWorkbenchManager = classSymbol.Name.EndsWith("Manager", StringComparison.Ordinal) && 
                                             currentFilePath.Contains("Services/App.Api/Managers/", StringComparison.OrdinalIgnoreCase);

                    if (isWorkbenchManager)
                    {
                        var reactSrcDir = Path.Combine(projectRoot, "react-app", "src");
                        if (Directory.Exists(reactSrcDir))
                        {
                            // The pattern *.ts* matches .ts, .tsx and any extension starting with
                            // .ts, searched recursively. Paths containing react-app/src/api, built
                            // with the platform separator, are dropped, and the list is sorted so
                            // the matches and the 30-match cap come out the same on every run.
                            var reactFiles = Directory.GetFiles(reactSrcDir, "*.ts*", SearchOption.AllDirectories)
                                .Where(p => !p.Contains(Path.Combine("react-app", "src", "api"), StringComparison.OrdinalIgnoreCase)) // Exclude generated api files
                                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            var bffMaxMatches = 30;
                            var bffMatches = 0;

                            // Each line gets two plain substring tests: ClassName.MethodName, or
                            // any ".MethodName(" call, so the second also matches same-named
                            // methods on other objects.
                            var methodNameWithClass = classSymbol.Name + "." + request.MethodName;
                            var methodNameWithDot = "." + request.MethodName + "(";

                            foreach (var reactFilePath in reactFiles)
                            {
                                // The cap is checked both per file and per line, so the search
                                // stops at the 30th match even in the middle of a file.
                                if (bffMatches >= bffMaxMatches) break;

                                string[] fileLines;
                                try
                                {
                                    // An unreadable file is skipped rather than ending the search.
                                    fileLines = File.ReadAllLines(reactFilePath);
                                }
                                catch
                                {
                                    continue;
                                }

                                for (int i = 0; i < fileLines.Length; i++)
                                {
                                    if (bffMatches >= bffMaxMatches) break;

                                    var lineText = fileLines[i];
                                    bool isExactMatch = lineText.Contains(methodNameWithClass, StringComparison.Ordinal);
                                    bool isGenericMatch = lineText.Contains(methodNameWithDot, StringComparison.Ordinal);

                                    if (isExactMatch || isGenericMatch)
                                    {
                                        var startLine = Math.Max(1, i + 1 - 3);
                                        var endLine = Math.Min(fileLines.Length, i + 1 + 3);

                                        var extractedLines = fileLines.Skip(startLine - 1).Take(endLine - startLine + 1);
                                        var fullText = string.Join("\n", extractedLines);
                                        // PrefixLineNumbers numbers the joined lines starting at
                                        // startLine, so they line up with the file.
                                        fullText = PrefixLineNumbers(fullText, startLine);

                                        string relPath;
                                        try
                                        {
                                            relPath = PathUtility.NormalizePath(Path.GetRelativePath(projectRoot, reactFilePath));
                                        }
                                        catch
                                        {
                                            // If a relative path can't be formed, only the file
                                            // name is shown.
                                            relPath = Path.GetFileName(reactFilePath);
                                        }

                                        blocks.Add(new SemanticCodeBlockDto
                                        {
                                            Kind = "FrontendUsage",
                                            Symbol = classSymbol.Name + "." + request.MethodName,
                                            FilePath = relPath,
                                            StartLine = startLine,
                                            EndLine = endLine,
                                            Text = fullText
                                        });
                                        bffMatches += 1;
                                    }
                                }
                            }

                            // This reorders all blocks, not just the front-end ones: duplicates by
                            // kind and range are dropped first, then the rest are sorted by Kind,
                            // file and start line.
                            if (bffMatches > 0)
                            {
                                // Dedup and sort
                                blocks = blocks
                                    .DistinctBy(b => (b.Kind, b.FilePath, b.StartLine, b.EndLine))
                                    .OrderBy(b => b.Kind, StringComparer.Ordinal)
                                    .ThenBy(b => b.FilePath, StringComparer.OrdinalIgnoreCase)
                                    .ThenBy(b => b.StartLine)
                                    .ToList();
                            }
                        }
                    }
                }
                catch
                {
                    // Silent fail for frontend usage search logic
                }

                // 7) Final post-analysis deduplication by (Kind, Symbol, FilePath, StartLine, EndLine)
                var finalDeduped = blocks
                    .DistinctBy(b => (b.Kind, b.Symbol, b.FilePath, b.StartLine, b.EndLine))
                    .Select((b, i) => (Block: b, Index: i))
                    .ToList();

                // OrderBy is stable, so blocks with the same KindOrder value keep their earlier
                // order through Index; KindOrder receives each block's file path.
                var combined = finalDeduped
                    .OrderBy(x => KindOrder(x.Block.FilePath))
                    .ThenBy(x => x.Index)
                    .Select(x => x.Block)
                    .ToList();

                // 8) Shallow Adjacent Merge of single-line Call blocks in same file
                var merged = new List<SemanticCodeBlockDto>();
                foreach (var b in combined)
                {
                    if (merged.Count == 0)
                    {
                        merged.Add(b);
                        continue;
                    }

                    var last = merged[merged.Count - 1];
                    var isSameFile = string.Equals(last.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
                    var isSameKind = string.Equals(last.Kind, b.Kind, StringComparison.Ordinal);
                    var isLastSingleLine = last.StartLine > 0 && last.EndLine > 0 && last.StartLine == last.EndLine;
                    var isCurrentSingleLine = b.StartLine > 0 && b.EndLine > 0 && b.StartLine == b.EndLine;
                    var isAdjacent = (last.EndLine + 1) == b.StartLine;
                    var isCallKind = isSameKind && (last.Kind == "Call");

                    if (isSameFile && isCallKind && isLastSingleLine && isCurrentSingleLine && isAdjacent)
                    {
                        // The block already in merged is changed in place; its text becomes both
                        // texts joined by a newline, or just the new text if the old one is blank.
                        last.EndLine = b.EndLine;
                        last.Text = string.IsNullOrWhiteSpace(last.Text) ? b.Text : (last.Text.TrimEnd() + "\n" + (b.Text ?? string.Empty).TrimEnd());
                    }
                    else
                    {
                        merged.Add(b);
                    }
                }

                var stackText = new System.Text.StringBuilder();
                stackText.AppendLine("ReadCallStack result");

                // GroupBy keeps list order inside each group, and the groups are written in
                // ascending key order, matching the earlier sort.
                var fileGroups = merged
                    .Select((b, i) => (Block: b, Index: i, Order: KindOrder(b.FilePath)))
                    .GroupBy(x => x.Order)
                    .OrderBy(g => g.Key)
                    .ToList();

                foreach (var group in fileGroups)
                {
                    stackText.AppendLine();
                    // GroupTitle turns the group key into the heading text.
                    stackText.AppendLine($"=== {GroupTitle(group.Key)} ===");

                    foreach (var x in group)
                    {
                        var b = x.Block;
                        // Blocks with StartLine 0 omit the line suffix; a header looks like
                        // "[Call] src/A.cs:42 — Ns.A.Run()".
                        var location = b.StartLine > 0 ? $":{b.StartLine}" : string.Empty;
                        var header = $"[{b.Kind}] {b.FilePath}{location}";

                        if (!string.IsNullOrWhiteSpace(b.Symbol))
                        {
                            header += " — " + b.Symbol;
                        }

                        stackText.AppendLine(header);

                        if (!string.IsNullOrWhiteSpace(b.Text))
                        {
                            stackText.AppendLine(b.Text.TrimEnd());
                        }
                    }
                }

                // All detail is folded into this one text block; the individual blocks are not
                // returned on their own.
                var summaryBlock = new SemanticCodeBlockDto
                {
                    Kind = "CallStack",
                    Symbol = methodSymbol.ToDisplayString(),
                    FilePath = PathUtility.NormalizePath(Path.GetRelativePath(projectRoot, doc.FilePath ?? "")),
                    StartLine = 0,
                    EndLine = 0,
                    Text = stackText.ToString().TrimEnd()
                };


                var finalBlocks = new List<SemanticCodeBlockDto>
                {
                    summaryBlock
                };

                // IsTruncated reflects only the call-walk node limit.
                return new ReadCallStackResponseDto
                {
                    Success = true,
                    Blocks = finalBlocks,
                    IsTruncated = isNodeLimitReached,
                    TruncationReason = truncationReason
                };
            }).ConfigureAwait(false);

            return result;
        }
    }
}
