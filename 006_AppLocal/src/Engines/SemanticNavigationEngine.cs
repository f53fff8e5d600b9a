/*
 * Navigates a Roslyn solution by meaning: it finds type and method declarations by name or
 * signature text, renders source spans with 1-based line-number prefixes, and builds text
 * overviews and method listings for classes. The instance part is a thin wrapper that passes
 * solution access and compilation snapshots to the injected RoslynAccessor. Every other member is
 * static and takes the Solution, SemanticModel or symbol it needs. Body analysis walks only a
 * callable's own executable nodes, skipping the contents of nested lambdas and local functions, to
 * collect referenced source types or to resolve called methods and property or event accessors.
 * ReadMethodsForClassesAsync chains the pieces: a name lookup through FindClassCandidatesAsync,
 * gathering of every partial part, then numbered method blocks per part.
 */
using App.Local.Accessors;
using Contracts.Dto.SemanticNavigation;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text;

namespace App.Local.Engines;

public class SemanticNavigationEngine
{
    public const int DefaultMaxOutputLines = 600;

    /// <summary>
    /// Supplies the solution and the compilation cache; every instance method passes its call
    /// straight to it and returns its result.
    /// </summary>
    private readonly RoslynAccessor _roslyn;

    public SemanticNavigationEngine(RoslynAccessor roslyn)
    {
        _roslyn = roslyn;
    }

    /// <summary>
    /// Runs action against the solution the accessor provides; how that solution is obtained is
    /// decided by RoslynAccessor.
    /// </summary>
    public Task<T> WithSolutionAsync<T>(Func<Solution, Task<T>> action)
    {
        return _roslyn.WithSolutionAsync(action);
    }

    /// <summary>
    /// Same as the overload above, but names the solution file to use.
    /// </summary>
    public Task<T> WithSolutionAsync<T>(string solutionPath, Func<Solution, Task<T>> action)
    {
        return _roslyn.WithSolutionAsync(solutionPath, action);
    }

    public IReadOnlyDictionary<ProjectId, Compilation> GetCompilationCacheSnapshot()
    {
        return _roslyn.GetCompilationCacheSnapshot();
    }

    /// <summary>
    /// Splits on '\n', drops one trailing '\r' per line, and joins the lines with '\n', each
    /// prefixed by its number and a space. Example: "a\r\nb" with startingAt 10 gives "10 a\n11 b".
    /// A trailing newline adds no empty numbered line, because the loop ends once pos reaches the
    /// end of the text.
    /// </summary>
    static public string PrefixLineNumbers(string text, int startingAt)
    {
        // Null becomes an empty string; an empty string comes back unchanged, with no number.
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        var sb = new StringBuilder();
        int lineNum = startingAt;
        int pos = 0;
        while (pos < text.Length)
        {
            int start = pos;
            while (pos < text.Length && text[pos] != '\n') pos++;
            int end = pos;
            string line = text.Substring(start, end - start);
            if (line.EndsWith("\r")) line = line[..^1];
            // The separator goes before every line except the first, so the result never ends in a
            // newline.
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(lineNum.ToString());
            sb.Append(' ');
            sb.Append(line);
            lineNum++;
            // Consumes the '\n' so the next pass starts on the following line.
            if (pos < text.Length && text[pos] == '\n') pos++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Emits each source line touched by span, cut down to the part inside the span and numbered
    /// from 1, so the first and last lines may be partial. span.End is exclusive but is looked up
    /// as a position, so a span that ends exactly at a line start still visits that line; it clamps
    /// to empty and prints as only its number, e.g. "21 ".
    /// </summary>
    public static string FormatSpanWithLineNumbers(SourceText sourceText, TextSpan span)
    {
        int startLine = sourceText.Lines.GetLineFromPosition(span.Start).LineNumber;
        int endLine = sourceText.Lines.GetLineFromPosition(span.End).LineNumber;
        var sb = new StringBuilder();
        for (int lineIdx = startLine; lineIdx <= endLine; lineIdx++)
        {
            var line = sourceText.Lines[lineIdx];
            var lineSpan = line.Span;
            int start = Math.Max(lineSpan.Start, span.Start);
            int end = Math.Min(lineSpan.End, span.End);
            // Happens only when the span starts inside this line's line break, so no visible text
            // of the line is covered.
            if (end < start) continue;
            var clampedSpan = TextSpan.FromBounds(start, end);
            // Line spans exclude the line break, but any '\r' left inside the text is stripped so
            // the output uses bare '\n' endings.
            var text = sourceText.ToString(clampedSpan).Replace("\r", string.Empty);
            if (sb.Length > 0) sb.Append('\n');
            sb.Append((lineIdx + 1).ToString());
            sb.Append(' ');
            sb.Append(text);
        }
        return sb.ToString();
    }

    public static string FormatLineRangeWithLineNumbers(SourceText sourceText, int startLine1Based, int endLine1Based)
    {
        if (startLine1Based < 1) startLine1Based = 1;
        if (endLine1Based < startLine1Based) endLine1Based = startLine1Based;
        int startLineIdx = startLine1Based - 1;
        int endLineIdx = Math.Min(sourceText.Lines.Count - 1, endLine1Based - 1);
        var sb = new StringBuilder();
        for (int lineIdx = startLineIdx; lineIdx <= endLineIdx; lineIdx++)
        {
            var text = sourceText.Lines[lineIdx].ToString().Replace("\r", string.Empty);
            if (sb.Length > 0) sb.Append('\n');
            sb.Append((lineIdx + 1).ToString());
            sb.Append(' ');
            sb.Append(text);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Counts lines by splitting on '\n', so a trailing newline counts as one more, empty line.
    /// Within the cap, the text comes back unchanged and truncationReason is null. Otherwise only
    /// the first maxLines lines are kept and the reason is set; "a\nb\nc" with maxLines 2 returns
    /// "a\nb". A maxLines of zero or below gives an empty string with a reason.
    /// </summary>
    public static string TruncateToMaxLines(string text, int maxLines, out string? truncationReason)
    {
        truncationReason = null;
        if (string.IsNullOrEmpty(text)) return text;
        var lines = text.Split('\n');
        if (lines.Length <= maxLines) return text;
        truncationReason = $"Output exceeded {maxLines} lines.";
        return string.Join("\n", lines.Take(maxLines));
    }

    /// <summary>
    /// Scans every .cs document in every project. A name with no '.' or '+' is matched against the
    /// bare identifier of class, struct, interface and record declarations. Otherwise every such
    /// declaration is resolved to its symbol, which is compared with its display string or its
    /// global::-prefixed form. Results are reduced to one entry per symbol, so a partial type found
    /// in several files appears once, keeping the entry that sorts first.
    /// </summary>
    public static async Task<List<(Document doc, TypeDeclarationSyntax decl, INamedTypeSymbol symbol)>> FindClassCandidatesAsync(Solution solution, string className)
    {
        var name = (className ?? string.Empty).Trim();
        bool fq = name.Contains('.') || name.Contains("+");
        var matches = new List<(Document doc, TypeDeclarationSyntax decl, INamedTypeSymbol symbol)>();
        // A null or blank name returns an empty list before any document is loaded.
        if (string.IsNullOrWhiteSpace(name)) return matches;
        foreach (var proj in solution.Projects)
        {
            foreach (var doc in proj.Documents)
            {
                // Documents with no file path, or whose path does not end in .cs (compared
                // case-insensitively), are skipped.
                if (doc.FilePath is null || !doc.FilePath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)) continue;
                var root = await doc.GetSyntaxRootAsync().ConfigureAwait(false);
                if (root is null) continue;
                IEnumerable<TypeDeclarationSyntax> typeDecls = root.DescendantNodes().OfType<TypeDeclarationSyntax>();
                // In simple-name mode, declarations are filtered by identifier before any symbol
                // is resolved; in qualified mode every declaration is kept and checked against its
                // symbol below.
                if (!fq) typeDecls = typeDecls.Where(c => string.Equals(c.Identifier.ValueText, name, StringComparison.Ordinal));
                var sem = await doc.GetSemanticModelAsync().ConfigureAwait(false);
                if (sem is null) continue;
                foreach (var decl in typeDecls)
                {
                    var sym = sem.GetDeclaredSymbol(decl);
                    if (sym is null) continue;
                    if (!fq)
                    {
                        matches.Add((doc, decl, sym!));
                        continue;
                    }
                    // For a type Ns.Outer, display is "Ns.Outer" and fullyQualified is
                    // "global::Ns.Outer", so the selector "Ns.Outer" matches through either
                    // comparison.
                    var display = sym!.ToDisplayString();
                    var fullyQualified = sym.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                    if (string.Equals(display, name, StringComparison.Ordinal)
                        || string.Equals(fullyQualified, "global::" + name, StringComparison.Ordinal))
                    {
                        matches.Add((doc, decl, sym!));
                    }
                }
            }
        }
        // Sorting first makes the kept entry per symbol deterministic: the lowest display name,
        // then the earliest file path (case-insensitive), then the earliest declaration in that
        // file.
        var dedup = matches
            .OrderBy(m => m.symbol.ToDisplayString(), StringComparer.Ordinal)
            .ThenBy(m => m.doc.FilePath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(m => m.decl.SpanStart)
            .ToList();
        var unique = new List<(Document doc, TypeDeclarationSyntax decl, INamedTypeSymbol symbol)>();
        // SymbolEqualityComparer.Default treats the parts of one partial type as the same symbol,
        // and that is what folds them into one entry here.
        var seen = new HashSet<INamedTypeSymbol>(SymbolEqualityComparer.Default);
        foreach (var item in dedup)
        {
            if (seen.Add(item.symbol)) unique.Add(item);
        }
        return unique;
    }

    /// <summary>
    /// Returns each part of the type that is a type declaration and lies in a document of this
    /// solution, sorted by file path and then by position. A type with no such part gives an empty
    /// list, which ReadMethodsForClassesAsync handles by falling back to the candidate declaration.
    /// </summary>
    public static async Task<List<(Document doc, TypeDeclarationSyntax decl)>> FindTypeDeclarationsAsync(Solution solution, INamedTypeSymbol typeSymbol)
    {
        var parts = new List<(Document doc, TypeDeclarationSyntax decl)>();
        foreach (var reference in typeSymbol.DeclaringSyntaxReferences)
        {
            var syntax = await reference.GetSyntaxAsync().ConfigureAwait(false);
            if (syntax is not TypeDeclarationSyntax type) continue;
            var doc = solution.GetDocument(syntax.SyntaxTree);
            if (doc is null) continue;
            parts.Add((doc, type));
        }
        return parts.OrderBy(p => p.doc.FilePath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.decl.SpanStart)
            .ToList();
    }

    /// <summary>
    /// Searches only methods declared directly in the type's own parts, by exact case-sensitive
    /// name, so all overloads come back. Inherited methods, constructors, local functions and
    /// members of nested types are not included, because only decl.Members is scanned. A blank name
    /// returns an empty list without loading any part.
    /// </summary>
    public static async Task<List<(Document doc, MethodDeclarationSyntax decl, IMethodSymbol symbol)>> FindMethodDeclarationsAsync(Solution solution, INamedTypeSymbol typeSymbol, string methodName)
    {
        var matches = new List<(Document doc, MethodDeclarationSyntax decl, IMethodSymbol symbol)>();
        var name = (methodName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name)) return matches;
        var parts = await FindTypeDeclarationsAsync(solution, typeSymbol).ConfigureAwait(false);
        foreach ((var doc, var decl) in parts)
        {
            // Parts can sit in different documents, so the semantic model is fetched for each
            // part.
            var sem = await doc.GetSemanticModelAsync().ConfigureAwait(false);
            if (sem is null) continue;
            foreach (var method in decl.Members.OfType<MethodDeclarationSyntax>()
                .Where(m => string.Equals(m.Identifier.ValueText, name, StringComparison.Ordinal)))
            {
                var sym = sem.GetDeclaredSymbol(method);
                if (sym is null) continue;
                matches.Add((doc, method, sym));
            }
        }
        return matches
            .OrderBy(p => p.doc.FilePath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.decl.SpanStart)
            .ToList();
    }

    /// <summary>
    /// Builds a header and then sections for fields, properties with indexers, constructors and
    /// methods, each entry prefixed by its 1-based line. Fields, properties and constructors show
    /// only the first source line of their declaration. Empty sections are left out, except
    /// Methods, whose heading always appears. Indexers are listed after all properties rather than
    /// in source order. Only members of this one declaration are covered, not other partial parts.
    /// </summary>
    public static string BuildClassOverviewText(
        SourceText sourceText,
        string filePath,
        TypeDeclarationSyntax classDecl,
        INamedTypeSymbol classSymbol)
    {
        // Returns the whole line holding position, indentation included. SpanStart includes
        // attribute lists, so a member whose attribute sits on its own line is shown by that
        // attribute line.
        string GetLineText(SourceText text, int position)
        {
            return text.Lines
                .GetLineFromPosition(position)
                .ToString()
                .Replace("\r", string.Empty)
                .TrimEnd();
        }

        var sb = new StringBuilder();
        sb.AppendLine($"File: {filePath}");
        sb.AppendLine($"Class: {classSymbol.ToDisplayString()}");
        sb.AppendLine();

        var fields = classDecl.Members.OfType<FieldDeclarationSyntax>().ToList();
        if (fields.Count > 0)
        {
            sb.AppendLine("Fields:");
            foreach (var field in fields)
            {
                var lineNumber = sourceText.Lines.GetLineFromPosition(field.SpanStart).LineNumber + 1;
                sb.AppendLine($"{lineNumber} {GetLineText(sourceText, field.SpanStart)}");
            }
            sb.AppendLine();
        }

        var properties = classDecl.Members.OfType<PropertyDeclarationSyntax>().ToList();
        var indexers = classDecl.Members.OfType<IndexerDeclarationSyntax>().ToList();
        if (properties.Count > 0 || indexers.Count > 0)
        {
            sb.AppendLine("Properties:");
            foreach (var property in properties)
            {
                var lineNumber = sourceText.Lines.GetLineFromPosition(property.SpanStart).LineNumber + 1;
                sb.AppendLine($"{lineNumber} {GetLineText(sourceText, property.SpanStart)}");
            }
            foreach (var indexer in indexers)
            {
                var lineNumber = sourceText.Lines.GetLineFromPosition(indexer.SpanStart).LineNumber + 1;
                sb.AppendLine($"{lineNumber} {GetLineText(sourceText, indexer.SpanStart)}");
            }
            sb.AppendLine();
        }

        var constructors = classDecl.Members.OfType<ConstructorDeclarationSyntax>().ToList();
        if (constructors.Count > 0)
        {
            sb.AppendLine("Constructors:");
            foreach (var ctor in constructors)
            {
                var lineNumber = sourceText.Lines.GetLineFromPosition(ctor.SpanStart).LineNumber + 1;
                sb.AppendLine($"{lineNumber} {GetLineText(sourceText, ctor.SpanStart)}");
            }
            sb.AppendLine();
        }

        sb.AppendLine("Methods:");
        foreach (var method in classDecl.Members.OfType<MethodDeclarationSyntax>())
        {
            var lineNumber = sourceText.Lines.GetLineFromPosition(method.SpanStart).LineNumber + 1;
            // Makes a signature by dropping the block or arrow body and setting a semicolon token.
            // The semicolon follows whatever trailing trivia the parameter list had, so a space or
            // line break may come before it. ToFullString keeps leading trivia such as doc
            // comments, and Trim removes only outer whitespace, so the header can begin with
            // comment lines that lie above the number shown.
            var headerText = method
                .WithBody(null)
                .WithExpressionBody(null)
                .WithSemicolonToken(SyntaxFactory.Token(SyntaxKind.SemicolonToken))
                .ToFullString()
                .Trim();
            sb.AppendLine($"{lineNumber} {headerText}");
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The cast makes this call bind to the SyntaxNode overload below instead of calling itself
    /// again.
    /// </summary>
    public static void CollectBodyTypes(
        MethodDeclarationSyntax methodDecl,
        SemanticModel semanticModel,
        List<INamedTypeSymbol> accumulator)
    {
        CollectBodyTypes((SyntaxNode)methodDecl, semanticModel, accumulator);
    }

    /// <summary>
    /// A null or empty targetMethods means every method; otherwise the names are trimmed and
    /// matched exactly and case-sensitively, so every overload of a target is printed. Each method
    /// is rendered from its FullSpan, which takes in its leading comments and trailing trivia. Only
    /// the members of the given declaration are searched.
    /// </summary>
    public static string BuildClassMethodsText(
        SourceText sourceText,
        string filePath,
        TypeDeclarationSyntax classDecl,
        List<string> targetMethods)
    {
        var targets = (targetMethods ?? new List<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .ToHashSet(StringComparer.Ordinal);
        var methods = classDecl.Members
            .OfType<MethodDeclarationSyntax>()
            .Where(m => targets.Count == 0 || targets.Contains(m.Identifier.ValueText))
            .ToList();
        // Also returned when the class declares no methods at all.
        if (methods.Count == 0)
            return "File: " + filePath + "\nNo matching methods found.";
        var sb = new StringBuilder();
        sb.AppendLine($"File: {filePath}");
        foreach (var method in methods)
        {
            sb.AppendLine();
            sb.AppendLine($"Method: {method.Identifier.ValueText}");
            sb.AppendLine(FormatSpanWithLineNumbers(sourceText, method.FullSpan));
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Prefers the bound symbol. When binding was ambiguous or failed, it takes the first method
    /// among the candidate symbols, and it returns null if there are none.
    /// </summary>
    public static IMethodSymbol? TryResolveInvocationTarget(SymbolInfo info)
    {
        var resolved = info.Symbol as IMethodSymbol ?? info.CandidateSymbols.OfType<IMethodSymbol>().FirstOrDefault();
        return resolved;
    }

    /// <summary>
    /// Yields the method itself; then, for an extension method used in reduced form, the static
    /// method it was reduced from; then, when the method is a constructed generic instance, its
    /// original definition. No deduplication is done across these forms.
    /// </summary>
    public static IEnumerable<IMethodSymbol> EnumerateMethodSymbolFallbacks(IMethodSymbol method)
    {
        yield return method;
        if (method.ReducedFrom is not null) yield return method.ReducedFrom;
        if (!SymbolEqualityComparer.Default.Equals(method.OriginalDefinition, method)) yield return method.OriginalDefinition;
    }

    /// <summary>
    /// The method name is what follows the last '.' or '+' before any '(' and is compared
    /// case-sensitively. Without a parameter list, any type prefix is ignored, so "Other.Run"
    /// matches every method named Run. With one, the whole selector must also equal a signature
    /// variant; for example, "Svc.Run(int)" keeps methods named Run whose variant text normalizes
    /// to "Svc.Run(int)".
    /// </summary>
    public static List<IMethodSymbol> FindMethodsBySelector(IEnumerable<IMethodSymbol> methods, string selector)
    {
        var raw = (selector ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw)) return new List<IMethodSymbol>();
        var openParen = raw.IndexOf('(');
        var namePart = openParen >= 0 ? raw[..openParen].Trim() : raw;
        // Whichever separator comes last wins, e.g. "Outer+Inner.Run" gives "Run".
        var lastDot = Math.Max(namePart.LastIndexOf('.'), namePart.LastIndexOf('+'));
        string methodName = lastDot >= 0 ? namePart[(lastDot + 1)..].Trim() : namePart;
        string? signatureSelector = openParen >= 0 ? raw : null;
        return methods
            .Where(m => string.Equals(m.Name, methodName, StringComparison.Ordinal))
            .Where(m => signatureSelector is null || IsMethodSignatureMatch(m, signatureSelector))
            .ToList();
    }

    /// <summary>
    /// Both sides have all whitespace and every "global::" removed before an ordinal comparison, so
    /// "Run( int x )" equals "Run(int x)" and a selector with global:: can match the fully
    /// qualified variant. A blank selector never matches.
    /// </summary>
    public static bool IsMethodSignatureMatch(IMethodSymbol method, string selector)
    {
        var normalizedSelector = NormalizeMethodSelector(selector);
        if (string.IsNullOrWhiteSpace(normalizedSelector)) return false;
        foreach (var variant in GetMethodSignatureVariants(method))
        {
            if (string.Equals(NormalizeMethodSelector(variant), normalizedSelector, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Produces the accepted spellings: Roslyn's default, minimal and fully qualified displays,
    /// then the name with parameters (with or without parameter names), alone or prefixed by the
    /// containing type's simple, minimal or fully qualified name. Parameter types always use the
    /// minimal format, so namespace-qualified parameter types can only match through the three
    /// display-format strings.
    /// </summary>
    static IEnumerable<string> GetMethodSignatureVariants(IMethodSymbol method)
    {
        yield return method.ToDisplayString();
        yield return method.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);
        yield return method.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
        // For a nested type Outer.Inner, Name is "Inner", while the fully qualified form carries
        // "global::", which NormalizeMethodSelector strips before comparing.
        var containingTypeName = method.ContainingType?.Name ?? string.Empty;
        var containingType = method.ContainingType?.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat) ?? string.Empty;
        var containingTypeFull = method.ContainingType?.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) ?? string.Empty;
        var parametersWithNames = string.Join(", ",
            method.Parameters.Select(p => (p.Type.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat) + " " + p.Name).Trim()));
        var parametersTypesOnly = string.Join(", ", method.Parameters.Select(p => p.Type.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat)));
        yield return $"{method.Name}({parametersWithNames})";
        yield return $"{method.Name}({parametersTypesOnly})";
        if (!string.IsNullOrWhiteSpace(containingTypeName))
        {
            yield return $"{containingTypeName}.{method.Name}({parametersWithNames})";
            yield return $"{containingTypeName}.{method.Name}({parametersTypesOnly})";
        }
        if (!string.IsNullOrWhiteSpace(containingType))
        {
            yield return $"{containingType}.{method.Name}({parametersWithNames})";
            yield return $"{containingType}.{method.Name}({parametersTypesOnly})";
        }
        if (!string.IsNullOrWhiteSpace(containingTypeFull))
        {
            yield return $"{containingTypeFull}.{method.Name}({parametersWithNames})";
            yield return $"{containingTypeFull}.{method.Name}({parametersTypesOnly})";
        }
    }

    /// <summary>
    /// Removes every whitespace character, not just leading and trailing ones, and then every
    /// "global::", including those inside generic arguments.
    /// </summary>
    static string NormalizeMethodSelector(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        return new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray())
            .Replace("global::", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// Narrows the general lookup to ordinary methods. When the callable found is a constructor,
    /// accessor or other kind, the declaration comes back null with the reason "no method
    /// declaration" while the document is still returned.
    /// </summary>
    public static async Task<(Document? doc, MethodDeclarationSyntax? declaration, string? reason)> FindSourceMethodDeclarationAsync(
        Solution solution,
        IMethodSymbol method)
    {
        var (doc, callableDecl, reason) = await FindSourceCallableDeclarationAsync(solution, method).ConfigureAwait(false);
        return (doc, callableDecl as MethodDeclarationSyntax, reason ?? (callableDecl is MethodDeclarationSyntax ? null : "no method declaration"));
    }

    /// <summary>
    /// Uses only the first in-source location, so for a partial method only one of its parts is
    /// found. Each failing step stops and returns a short reason with whatever was found so far;
    /// success returns a null reason. The symbol's location covers its name, so the node there is
    /// walked upward to the nearest enclosing callable declaration.
    /// </summary>
    public static async Task<(Document? doc, SyntaxNode? declaration, string? reason)> FindSourceCallableDeclarationAsync(
        Solution solution,
        IMethodSymbol method)
    {
        var loc = method.Locations.FirstOrDefault(l => l.IsInSource);
        if (loc is null) return (null, null, "no source location");
        var tree = loc.SourceTree;
        if (tree is null) return (null, null, "no source tree");
        var doc = solution.GetDocument(tree);
        if (doc is null) return (null, null, "no document");
        var root = await doc.GetSyntaxRootAsync().ConfigureAwait(false);
        if (root is null) return (null, null, "no syntax root");
        // When several nodes share the span, the innermost one is taken, so the upward walk starts
        // as low as possible.
        var node = root.FindNode(loc.SourceSpan, findInsideTrivia: false, getInnermostNodeForTie: true);
        var decl = node.AncestorsAndSelf().FirstOrDefault(n => n is MethodDeclarationSyntax
            or ConstructorDeclarationSyntax
            or LocalFunctionStatementSyntax
            or AccessorDeclarationSyntax
            or OperatorDeclarationSyntax
            or ConversionOperatorDeclarationSyntax
            or DestructorDeclarationSyntax);
        if (decl is null) return (doc, null, "no callable declaration");
        return (doc, decl, null);
    }

    /// <summary>
    /// Adds the return type and each parameter type, along with their generic arguments, when they
    /// are declared in source. Duplicates are kept; BuildTypeDefinitionsTextAsync removes them
    /// later.
    /// </summary>
    public static void CollectSignatureTypes(IMethodSymbol method, List<INamedTypeSymbol> accumulator)
    {
        AddType(method.ReturnType, accumulator);
        foreach (var p in method.Parameters) AddType(p.Type, accumulator);
    }

    /// <summary>
    /// Walks the callable's own executable nodes and records source-declared types that are
    /// constructed, that declare a local, that are named directly, or that own a member being
    /// accessed. The accumulator is only appended to and can gain duplicates. The contents of
    /// nested lambdas and local functions are not visited.
    /// </summary>
    public static void CollectBodyTypes(
        SyntaxNode callableDecl,
        SemanticModel semanticModel,
        List<INamedTypeSymbol> accumulator)
    {
        foreach (var node in EnumerateExecutableNodes(callableDecl))
        {
            switch (node)
            {
                // Object creation (new Foo()) – captures constructed type explicitly
                case ObjectCreationExpressionSyntax oce:
                    AddType(semanticModel.GetTypeInfo(oce).Type, accumulator);
                    break;

                // Implicit new (new() { ... })
                case ImplicitObjectCreationExpressionSyntax ioce:
                    AddType(semanticModel.GetTypeInfo(ioce).Type, accumulator);
                    break;

                // Local variable declarations – captures explicit or var-inferred declared type
                case VariableDeclarationSyntax vds:
                    AddType(semanticModel.GetTypeInfo(vds.Type).Type, accumulator);
                    break;

                // Identifier expressions
                case IdentifierNameSyntax ident:
                {
                    // Only identifiers that bind to a type, such as the target of a static call,
                    // are recorded; every other identifier is passed over.
                    if (semanticModel.GetSymbolInfo(ident).Symbol is INamedTypeSymbol typeSym)
                    {
                        AddType(typeSym, accumulator);
                        break;
                    }
                    continue;
                }

                // Member access (x.Member) – captures the member's containing type
                case MemberAccessExpressionSyntax ma:
                {
                    // For a.B.C, both a.B.C and a.B are visited, so the containing type of each
                    // accessed member is recorded.
                    AddType(
                        semanticModel.GetSymbolInfo(ma).Symbol?.ContainingType,
                        accumulator);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Lazily pairs each call site with the method it reaches: first a constructor's this or base
    /// initializer, then invocations, object creations, and the property or event accessors implied
    /// by reads, writes, compound assignments and increments. One property use can yield both a
    /// getter and a setter against the same node. A call inside a nested lambda is not reported,
    /// but a call to a local function is reported as an invocation.
    /// </summary>
    public static IEnumerable<(SyntaxNode referenceNode, IMethodSymbol target)> EnumerateCallableTargets(
        SyntaxNode callableDecl,
        SemanticModel semanticModel)
    {
        // A ": this(...)" or ": base(...)" initializer lies outside the body roots, so it is
        // resolved here and reported before any body call.
        if (callableDecl is ConstructorDeclarationSyntax ctorDecl
            && ctorDecl.Initializer is { } ctorInitializer
            && semanticModel.GetSymbolInfo(ctorInitializer).Symbol is IMethodSymbol ctorTarget)
        {
            yield return (ctorInitializer, ctorTarget);
        }

        foreach (var node in EnumerateExecutableNodes(callableDecl))
        {
            switch (node)
            {
                case InvocationExpressionSyntax inv:
                    if (TryResolveInvocationTarget(semanticModel.GetSymbolInfo(inv)) is { } target)
                        yield return (inv, target);
                    break;
                case ObjectCreationExpressionSyntax oce:
                    if (semanticModel.GetSymbolInfo(oce).Symbol is IMethodSymbol objCtor)
                        yield return (oce, objCtor);
                    break;
                case ImplicitObjectCreationExpressionSyntax ioce:
                    if (semanticModel.GetSymbolInfo(ioce).Symbol is IMethodSymbol implCtor)
                        yield return (ioce, implCtor);
                    break;
                case AssignmentExpressionSyntax assignment:
                    // A plain '=' only writes, so it yields only the setter; compound forms such
                    // as '+=' also read. For example, "Count += 1" on a property yields get_Count
                    // and set_Count, and '+=' on an event yields its add accessor.
                    foreach (var accessorTarget in ResolveAccessorTargets(assignment.Left, semanticModel, isWrite: true, includeReadAccessor: assignment.Kind() != SyntaxKind.SimpleAssignmentExpression))
                        yield return (assignment.Left, accessorTarget);
                    break;
                // Increment and decrement both read and write their operand, so both accessors are
                // requested.
                case PrefixUnaryExpressionSyntax prefix when prefix.IsKind(SyntaxKind.PreIncrementExpression) || prefix.IsKind(SyntaxKind.PreDecrementExpression):
                    foreach (var accessorTarget in ResolveAccessorTargets(prefix.Operand, semanticModel, isWrite: true, includeReadAccessor: true))
                        yield return (prefix.Operand, accessorTarget);
                    break;
                case PostfixUnaryExpressionSyntax postfix when postfix.IsKind(SyntaxKind.PostIncrementExpression) || postfix.IsKind(SyntaxKind.PostDecrementExpression):
                    foreach (var accessorTarget in ResolveAccessorTargets(postfix.Operand, semanticModel, isWrite: true, includeReadAccessor: true))
                        yield return (postfix.Operand, accessorTarget);
                    break;
                // The left side of an assignment is already handled by the assignment case;
                // excluding it here stops a write from also being reported as a read.
                case MemberAccessExpressionSyntax memberAccess when !IsAssignmentTarget(memberAccess):
                    foreach (var accessorTarget in ResolveAccessorTargets(memberAccess, semanticModel, isWrite: false, includeReadAccessor: true))
                        yield return (memberAccess, accessorTarget);
                    break;
                case ElementAccessExpressionSyntax elementAccess when !IsAssignmentTarget(elementAccess):
                    foreach (var accessorTarget in ResolveAccessorTargets(elementAccess, semanticModel, isWrite: false, includeReadAccessor: true))
                        yield return (elementAccess, accessorTarget);
                    break;
                // Identifiers that are part of a member access or qualified name are skipped; only
                // standalone names, such as a property read through implicit this, are resolved
                // here.
                case IdentifierNameSyntax identifierName when identifierName.Parent is not MemberAccessExpressionSyntax && identifierName.Parent is not QualifiedNameSyntax && !IsAssignmentTarget(identifierName):
                    foreach (var accessorTarget in ResolveAccessorTargets(identifierName, semanticModel, isWrite: false, includeReadAccessor: true))
                        yield return (identifierName, accessorTarget);
                    break;
            }
        }
    }

    /// <summary>
    /// Records only named types that have a source location, then recurses into their type
    /// arguments, so List&lt;Order&gt; adds Order even though List comes from metadata. Arrays,
    /// pointers and type parameters are not named types and are ignored, element types included.
    /// </summary>
    static void AddType(ITypeSymbol? type, List<INamedTypeSymbol> accumulator)
    {
        if (type is null) return;
        if (type is INamedTypeSymbol named)
        {
            if (named.Locations.Any(l => l.IsInSource)) accumulator.Add(named);
            foreach (var arg in named.TypeArguments) AddType(arg, accumulator);
        }
    }

    /// <summary>
    /// Deduplicates by symbol, keeps source types, and takes the first maxTypeDefinitions in
    /// accumulator order before any lookup, so a type that is later skipped still uses a slot. Each
    /// type is rendered in full, leading trivia included, under a "Type:" or "Enum:" heading. Other
    /// declarations, such as delegates, produce nothing, and only the first resolvable part of a
    /// partial type is shown. An empty string means nothing remained.
    /// </summary>
    public static async Task<string> BuildTypeDefinitionsTextAsync(
        Solution solution,
        List<INamedTypeSymbol> types,
        int maxTypeDefinitions)
    {
        var uniqueTypes = types.Distinct(SymbolEqualityComparer.Default)
            .Where(t => t.Locations.Any(l => l.IsInSource))
            .Take(maxTypeDefinitions)
            .ToList();
        if (uniqueTypes.Count == 0) return string.Empty;
        var sb = new StringBuilder();
        foreach (var type in uniqueTypes)
        {
            var (doc, decl) = await FindDeclarationSyntaxAsync(solution, type).ConfigureAwait(false);
            if (doc is null || decl is null) continue;
            var text = await doc.GetTextAsync().ConfigureAwait(false);
            if (decl is TypeDeclarationSyntax typeDecl)
            {
                sb.AppendLine();
                sb.AppendLine($"Type: {type.ToDisplayString()}");
                sb.AppendLine(FormatSpanWithLineNumbers(text, typeDecl.FullSpan));
            }
            else if (decl is EnumDeclarationSyntax enumDecl)
            {
                sb.AppendLine();
                sb.AppendLine($"Enum: {type.ToDisplayString()}");
                sb.AppendLine(FormatSpanWithLineNumbers(text, enumDecl.FullSpan));
            }
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Tries in-source locations in order and returns the first one that maps to a document in this
    /// solution; returns (null, null) when none does.
    /// </summary>
    public static async Task<(Document? doc, SyntaxNode? decl)> FindDeclarationSyntaxAsync(Solution solution, ISymbol symbol)
    {
        foreach (var location in symbol.Locations.Where(l => l.IsInSource))
        {
            var tree = location.SourceTree;
            if (tree is null) continue;
            var doc = solution.GetDocument(tree);
            if (doc is null) continue;
            var root = await doc.GetSyntaxRootAsync().ConfigureAwait(false);
            if (root is null) continue;
            // Returns the smallest node that contains the name span, taking the outermost node
            // when several share it. A type's name token belongs directly to its declaration, so
            // that declaration is what comes back.
            var node = root.FindNode(location.SourceSpan, findInsideTrivia: false, getInnermostNodeForTie: false);
            if (node is not null) return (doc, node);
        }
        return (null, null);
    }

    /// <summary>
    /// Splits at the last '.', so "IFoo.Bar" gives ("IFoo", "Bar") and "Ns.IFoo" gives ("Ns",
    /// "IFoo"), while a value with no dot gives (value, null). Dots inside generic arguments get no
    /// special treatment, and a null selector throws on Trim.
    /// </summary>
    public static (string typeName, string? memberSelector) SplitInterfaceSelector(string selector)
    {
        var value = selector.Trim();
        int lastDot = value.LastIndexOf('.');
        if (lastDot < 0) return (value, null);
        return (value[..lastDot], value[(lastDot + 1)..]);
    }

    /// <summary>
    /// Walks every named type in the compilation's own assembly, nested ones included, so
    /// referenced assemblies are not searched. A plain name matches the simple Name or the default
    /// display string; a qualified name matches the fully qualified form with or without global::,
    /// or the display string. Results are lazy and can be several types, such as same-named classes
    /// in different namespaces.
    /// </summary>
    public static IEnumerable<INamedTypeSymbol> FindTypesByName(Compilation compilation, string name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) yield break;
        // A leading "global::" also counts as qualified even without dots, so "global::Foo"
        // matches a top-level type Foo.
        bool isFullyQualifiedSelector = trimmed.Contains('.') || trimmed.Contains('+') || trimmed.StartsWith("global::", StringComparison.Ordinal);
        var normalizedFq = trimmed.StartsWith("global::", StringComparison.Ordinal) ? trimmed : "global::" + trimmed;
        foreach (var type in EnumerateAllNamedTypes(compilation.Assembly.GlobalNamespace))
        {
            if (!isFullyQualifiedSelector)
            {
                if (string.Equals(type.Name, trimmed, StringComparison.Ordinal)
                    || string.Equals(type.ToDisplayString(), trimmed, StringComparison.Ordinal))
                    yield return type;
                continue;
            }

            var full = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            if (string.Equals(full, normalizedFq, StringComparison.Ordinal)
                || string.Equals(full, trimmed, StringComparison.Ordinal)
                || string.Equals(type.ToDisplayString(), trimmed, StringComparison.Ordinal))
            {
                yield return type;
            }
        }
    }

    /// <summary>
    /// Every named type in the compilation's own assembly, nested types included, enumerated
    /// lazily.
    /// </summary>
    public static IEnumerable<INamedTypeSymbol> FindAllTypes(Compilation compilation)
    {
        return EnumerateAllNamedTypes(compilation.Assembly.GlobalNamespace);
    }

    /// <summary>
    /// Depth-first: child namespaces are walked completely before this namespace's own types, and
    /// each type is yielded before its nested types.
    /// </summary>
    public static IEnumerable<INamedTypeSymbol> EnumerateAllNamedTypes(INamespaceSymbol ns)
    {
        foreach (var child in ns.GetNamespaceMembers())
            foreach (var grandChild in EnumerateAllNamedTypes(child))
                yield return grandChild;
        foreach (var child in ns.GetTypeMembers())
            foreach (var grandChild in EnumerateAllNamedTypes(child))
                yield return grandChild;
    }

    static IEnumerable<INamedTypeSymbol> EnumerateAllNamedTypes(INamedTypeSymbol type)
    {
        yield return type;
        foreach (var child in type.GetTypeMembers())
            foreach (var grandChild in EnumerateAllNamedTypes(child))
                yield return grandChild;
    }

    /// <summary>
    /// Yields each executable root and every node beneath it, but the descend predicate stops at
    /// nested lambdas, anonymous methods, local functions and any other callable declaration. Those
    /// nested nodes are still yielded themselves; only their contents are skipped, so a call inside
    /// a lambda is not attributed to the enclosing method.
    /// </summary>
    static IEnumerable<SyntaxNode> EnumerateExecutableNodes(SyntaxNode callableDecl)
    {
        foreach (var root in GetExecutableRoots(callableDecl))
        {
            yield return root;
            foreach (var node in root.DescendantNodes(child =>
                         child is not AnonymousFunctionExpressionSyntax
                         && child is not LocalFunctionStatementSyntax
                         && child is not MethodDeclarationSyntax
                         && child is not ConstructorDeclarationSyntax
                         && child is not AccessorDeclarationSyntax
                         && child is not OperatorDeclarationSyntax
                         && child is not ConversionOperatorDeclarationSyntax
                         && child is not DestructorDeclarationSyntax))
            {
                yield return node;
            }
        }
    }

    /// <summary>
    /// Returns the block body, the arrow-body expression, or both, so a declaration with neither,
    /// such as an abstract method, yields nothing. Constructor initializers are not roots, which is
    /// why EnumerateCallableTargets resolves them separately. Any other node kind yields nothing.
    /// </summary>
    static IEnumerable<SyntaxNode> GetExecutableRoots(SyntaxNode callableDecl)
    {
        switch (callableDecl)
        {
            case MethodDeclarationSyntax methodDecl:
                if (methodDecl.Body != null) yield return methodDecl.Body;
                if (methodDecl.ExpressionBody != null) yield return methodDecl.ExpressionBody.Expression;
                break;

            case ConstructorDeclarationSyntax ctorDecl:
                if (ctorDecl.Body != null) yield return ctorDecl.Body;
                if (ctorDecl.ExpressionBody != null) yield return ctorDecl.ExpressionBody.Expression;
                break;

            case LocalFunctionStatementSyntax localFunction:
                if (localFunction.Body != null) yield return localFunction.Body;
                if (localFunction.ExpressionBody != null) yield return localFunction.ExpressionBody.Expression;
                break;

            case AccessorDeclarationSyntax accessorDecl:
                if (accessorDecl.Body != null) yield return accessorDecl.Body;
                if (accessorDecl.ExpressionBody != null) yield return accessorDecl.ExpressionBody.Expression;
                break;

            case OperatorDeclarationSyntax operatorDecl:
                if (operatorDecl.Body != null) yield return operatorDecl.Body;
                if (operatorDecl.ExpressionBody != null) yield return operatorDecl.ExpressionBody.Expression;
                break;

            case ConversionOperatorDeclarationSyntax conversionDecl:
                if (conversionDecl.Body != null) yield return conversionDecl.Body;
                if (conversionDecl.ExpressionBody != null) yield return conversionDecl.ExpressionBody.Expression;
                break;

            case DestructorDeclarationSyntax destructorDecl:
                if (destructorDecl.Body != null) yield return destructorDecl.Body;
                break;
        }
    }

    /// <summary>
    /// True only when the expression is the left side of an assignment of any kind, compound forms
    /// included.
    /// </summary>
    static bool IsAssignmentTarget(ExpressionSyntax expression)
    {
        return expression.Parent is AssignmentExpressionSyntax { Left: var left } && ReferenceEquals(left, expression);
    }

    /// <summary>
    /// Maps a property or event use to the accessor methods it runs; indexers are properties here,
    /// so element access is handled the same way. For properties, includeReadAccessor adds the
    /// getter and isWrite the setter, and a missing accessor is simply left out. Fields, locals and
    /// methods yield nothing.
    /// </summary>
    static IEnumerable<IMethodSymbol> ResolveAccessorTargets(
        ExpressionSyntax expression,
        SemanticModel semanticModel,
        bool isWrite,
        bool includeReadAccessor)
    {
        var symbol = semanticModel.GetSymbolInfo(expression).Symbol;
        switch (symbol)
        {
            case IPropertySymbol property:
                if (includeReadAccessor && property.GetMethod is not null) yield return property.GetMethod;
                if (isWrite && property.SetMethod is not null) yield return property.SetMethod;
                break;

            // Events count only on writes: '-=' gives the remove accessor and any other
            // assignment, such as '+=', the add accessor. An event name that is only read yields
            // nothing.
            case IEventSymbol when isWrite:
                if (expression.Parent is AssignmentExpressionSyntax assignment && assignment.IsKind(SyntaxKind.SubtractAssignmentExpression))
                {
                    if (symbol is IEventSymbol removeEvent && removeEvent.RemoveMethod is not null) yield return removeEvent.RemoveMethod;
                }
                else if (symbol is IEventSymbol addEvent && addEvent.AddMethod is not null)
                {
                    yield return addEvent.AddMethod;
                }
                break;
        }
    }

    /// <summary>
    /// Searches the type, then each base class in turn, and stops at the first level that has a
    /// method, property or field with that exact name, so a member declared lower hides a base
    /// member of the same name. Only when no class level has one are the interfaces searched, and
    /// matches from all interfaces are merged. Events and nested types do not count.
    /// </summary>
    public static List<ISymbol> FindMembersIncludingInherited(INamedTypeSymbol type, string memberName)
    {
        var declared = DeclaredMembers(type, memberName);
        if (declared.Count > 0) return declared;

        for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
        {
            var inherited = DeclaredMembers(baseType, memberName);
            if (inherited.Count > 0) return inherited;
        }

        return type.AllInterfaces
            .SelectMany(i => DeclaredMembers(i, memberName))
            .ToList();
    }

    /// <summary>
    /// Suggests up to ten distinct names, sorted ordinally, from the type, its base classes and its
    /// interfaces. A name qualifies if it contains the requested name, or if it is at least three
    /// characters long and is contained in it, both case-insensitively. Example: asking for
    /// "GetUser" on a type with "GetUserById" and "User" suggests both.
    /// </summary>
    public static string BuildMemberNotFoundText(INamedTypeSymbol type, string memberName, string memberKind = "Member")
    {
        var message = $"{memberKind} '{memberName}' not found on '{type.ToDisplayString()}'.";
        var suggestions = EnumerateMemberNames(type)
            .Where(n => n.Contains(memberName, StringComparison.OrdinalIgnoreCase) || (n.Length >= 3 && memberName.Contains(n, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .Take(10)
            .ToList();
        if (suggestions.Count == 0) return message;
        return message + " Members with similar names: " + string.Join(", ", suggestions) + ".";
    }

    static List<ISymbol> DeclaredMembers(INamedTypeSymbol type, string memberName)
    {
        return type.GetMembers(memberName)
            .Where(m => m is IMethodSymbol || m is IPropertySymbol || m is IFieldSymbol)
            .ToList();
    }

    /// <summary>
    /// Lists ordinary methods, properties and fields from the type, each base class and all
    /// interfaces, skipping implicitly declared members and methods of other kinds such as
    /// constructors and accessors. Names can repeat across levels; the caller removes duplicates.
    /// </summary>
    static IEnumerable<string> EnumerateMemberNames(INamedTypeSymbol type)
    {
        var types = new List<INamedTypeSymbol>() { type };
        for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType) types.Add(baseType);
        types.AddRange(type.AllInterfaces);
        foreach (var declared in types)
        {
            foreach (var member in declared.GetMembers())
            {
                if (member.IsImplicitlyDeclared) continue;
                if (member is IMethodSymbol { MethodKind: MethodKind.Ordinary } || member is IPropertySymbol || member is IFieldSymbol)
                    yield return member.Name;
            }
        }
    }

    /// <summary>
    /// Collects matching methods from every given part into blocks that hold 1-based start and end
    /// lines and numbered text, then sorts the blocks. The returned text is only a summary: the
    /// first part's path, the class, the block count and the requested targets. typeParts must not
    /// be empty, because the summary reads its first element.
    /// </summary>
    public static async Task<(string Text, List<SemanticCodeBlockDto> Blocks)> ReadClassMethodsAsync(
        List<(Document doc, TypeDeclarationSyntax decl)> typeParts,
        INamedTypeSymbol classSymbol,
        List<string> targetMethods,
        Func<string?, string> relPath)
    {
        var targets = (targetMethods ?? new List<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .ToHashSet(StringComparer.Ordinal);

        var blocks = new List<SemanticCodeBlockDto>();
        foreach (var (partDoc, partDecl) in typeParts)
        {
            var sourceText = await partDoc.GetTextAsync().ConfigureAwait(false);
            var path = relPath(partDoc.FilePath);

            foreach (var method in partDecl.Members
                         .OfType<MethodDeclarationSyntax>()
                         .Where(m => targets.Count == 0 || targets.Contains(m.Identifier.ValueText)))
            {
                var startLine = sourceText.Lines.GetLineFromPosition(method.FullSpan.Start).LineNumber + 1;
                var endLine = sourceText.Lines.GetLineFromPosition(method.FullSpan.End).LineNumber + 1;
                blocks.Add(new SemanticCodeBlockDto
                {
                    Kind = "Method",
                    Symbol = method.Identifier.ValueText,
                    FilePath = path,
                    StartLine = startLine,
                    EndLine = endLine,
                    Text = FormatSpanWithLineNumbers(sourceText, method.FullSpan)
                });
            }
        }

        // Sorted by relative path (case-insensitive) and then by start line, so the order of parts
        // passed in does not decide block order.
        blocks = blocks.OrderBy(b => b.FilePath, StringComparer.OrdinalIgnoreCase).ThenBy(b => b.StartLine).ToList();

        // Filtered the same way as targets, but keeps order and duplicates for display.
        var targetsList = (targetMethods ?? new List<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .ToList();
        var firstPath = relPath(typeParts[0].doc.FilePath);
        var sb = $"File: {firstPath}\nClass: {classSymbol.ToDisplayString()}\nReturned {blocks.Count} method block(s).";
        if (targetsList.Count > 0)
            sb += "\nTargets: " + string.Join(", ", targetsList);
        return (sb, blocks);
    }

    /// <summary>
    /// For each requested name, resolves the candidates and gathers all partial parts of each one,
    /// so methods from every part are read. The text has one section per name and one header per
    /// match, followed by the summary from ReadClassMethodsAsync; method bodies appear only in
    /// Blocks. An unknown name adds a "Class not found." section, and Success is set to true with
    /// no truncation applied.
    /// </summary>
    public static async Task<SemanticClassReadOperationResponseDto> ReadMethodsForClassesAsync(
        Solution solution,
        IReadOnlyList<string> classNames,
        List<string> targetMethods,
        Func<string?, string> relPath)
    {
        var sb = new StringBuilder();
        var blocks = new List<SemanticCodeBlockDto>();

        foreach (var requestedName in classNames)
        {
            var matches = await FindClassCandidatesAsync(solution, requestedName).ConfigureAwait(false);
            if (matches.Count == 0)
            {
                sb.AppendLine($"=== {requestedName} ===");
                sb.AppendLine("Class not found.");
                sb.AppendLine();
                continue;
            }

            sb.AppendLine($"=== {requestedName} ({matches.Count} match(es)) ===");
            // Candidates already arrive sorted by display name; sorting again keeps this order
            // independent of FindClassCandidatesAsync.
            foreach (var (doc, decl, symbol) in matches.OrderBy(c => c.symbol.ToDisplayString(), StringComparer.Ordinal))
            {
                var allTypeParts = await FindTypeDeclarationsAsync(solution, symbol).ConfigureAwait(false);
                // Ensures ReadClassMethodsAsync gets a non-empty list, since it reads the first
                // part's path for its summary.
                if (allTypeParts.Count == 0)
                    allTypeParts.Add((doc, decl));

                var (methodsText, methodBlocks) = await ReadClassMethodsAsync(allTypeParts, symbol, targetMethods, relPath).ConfigureAwait(false);
                sb.AppendLine();
                sb.AppendLine($"--- {symbol.ToDisplayString()} ({relPath(doc.FilePath)}) ---");
                sb.AppendLine(methodsText);
                blocks.AddRange(methodBlocks);
            }
            sb.AppendLine();
        }

        return new SemanticClassReadOperationResponseDto
        {
            Success = true,
            OutputText = sb.ToString().TrimEnd(),
            Blocks = blocks,
            IsTruncated = false,
            TruncationReason = null,
        };
    }
}
