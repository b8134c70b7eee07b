/*
 * Compiles a Roslyn script and reports its compile errors. When there are none, it also reports
 * each expression that resolves to a refused member. Check resolves calls, object creations and
 * member accesses in every syntax tree through the semantic model and asks IsRefused about each
 * symbol. IsRefused matches three Environment members and a fixed list of namespace prefixes. Each
 * hit becomes a rejection carrying its text and a one-based line and column.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;

namespace Hi.Scripting
{
    /// <summary>
    /// Checks a script for <see cref="ScriptAccess.Normal"/>: its compile errors, and each use of a
    /// member that creates or changes something outside the session (files, processes, network,
    /// reflection, native calls, the process environment).
    /// </summary>
    public static class NormalScriptCheck
    {
        private static readonly string[] RefusedNamespaces =
        {
            "System.IO", "System.Net", "System.Diagnostics", "System.Reflection", "System.Runtime.InteropServices", "Microsoft.Win32",
        };

        public static ScriptCheckResult Check(Script script, CancellationToken cancellationToken)
        {
            var compilation = script.GetCompilation();
            var errors = compilation.GetDiagnostics(cancellationToken).Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
            var rejections = new List<ScriptRejection>();
            // With compile errors the result carries those errors and an empty rejection list.
            if (errors.Count == 0)
            {
                foreach (var tree in compilation.SyntaxTrees)
                {
                    var model = compilation.GetSemanticModel(tree);
                    foreach (var node in tree.GetRoot(cancellationToken).DescendantNodes())
                    {
                        // The method name in a.B() is both a member access and the callee of its
                        // invocation; skipping the callee reports each call once, as the whole
                        // invocation.
                        if (node is not (InvocationExpressionSyntax or ObjectCreationExpressionSyntax or MemberAccessExpressionSyntax)
                            || (node.Parent is InvocationExpressionSyntax call && call.Expression == node))
                            continue;
                        var symbol = model.GetSymbolInfo(node, cancellationToken).Symbol;
                        if (symbol == null || !IsRefused(symbol))
                            continue;
                        var position = node.GetLocation().GetLineSpan().StartLinePosition;
                        // Roslyn line positions are zero-based; adding one gives line and column
                        // as an editor counts them.
                        rejections.Add(new ScriptRejection(node.ToString(), position.Line + 1, position.Character + 1));
                    }
                }
            }
            return new ScriptCheckResult(rejections, errors);
        }

        private static bool IsRefused(ISymbol symbol)
        {
            var type = symbol as INamedTypeSymbol ?? symbol.ContainingType;
            // On Environment only Exit, FailFast and SetEnvironmentVariable are refused; its other
            // members pass, since System itself is not a listed namespace.
            if (type?.ToDisplayString() == "System.Environment" && symbol.Name is "Exit" or "FailFast" or "SetEnvironmentVariable")
                return true;
            var ns = (symbol.ContainingNamespace ?? type?.ContainingNamespace)?.ToDisplayString();
            // A prefix must end at a dot: System.IO.Compression matches System.IO, while a name
            // such as System.IOX would not.
            return ns != null && RefusedNamespaces.Any(r => ns == r || ns.StartsWith(r + ".", System.StringComparison.Ordinal));
        }
    }
}
