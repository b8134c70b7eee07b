/*
 * Parses a string as a C# script expression and accepts it only when it is built entirely from
 * numeric literals, parentheses, unary plus or minus, and the binary operators + - * / %. Input is
 * rejected before the walk if it is blank, longer than MaxLength, contains directives or has parse
 * errors. An explicit stack then visits every node together with its nesting depth. Any other node
 * kind, or a depth beyond MaxDepth, ends the check with false.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Hi.Scripting
{
    /// <summary>
    /// Decide whether an expression string is a constant arithmetic.
    /// </summary>
    public static class NcArithmetic
    {
        /// <summary>
        /// Longer strings are rejected before any parsing happens, which bounds the parser's work
        /// on large input.
        /// </summary>
        public const int MaxLength = 1024;

        /// <summary>
        /// Depth counts levels below the root. In "-(1)" the minus sits at depth 0, the parentheses
        /// at depth 1 and the literal at depth 2, so only a node more than 64 levels down fails.
        /// </summary>
        private const int MaxDepth = 64;

        private static readonly CSharpParseOptions ScriptParseOptions = CSharpParseOptions.Default.WithKind(SourceCodeKind.Script);

        public static bool IsArithmetic(string expression)
        {
            if (
                string.IsNullOrWhiteSpace(expression)
                || expression.Length > MaxLength)
            {
                return false;
            }

            var syntax = SyntaxFactory.ParseExpression(expression, options: ScriptParseOptions);
            // Directive lines such as "#if" in the text are refused outright, even when the rest
            // would be plain arithmetic.
            if (syntax.ContainsDirectives)
            {
                return false;
            }

            // Only error-severity diagnostics reject the input; warnings do not.
            if (
                syntax.GetDiagnostics().Any(
                    static d => d.Severity == DiagnosticSeverity.Error))
            {
                return false;
            }

            // An explicit stack replaces recursion, so deeply nested input cannot exhaust the call
            // stack; each entry carries its own depth.
            var queue = new Stack<(
                ExpressionSyntax Node,
                int Depth)>();
            queue.Push((syntax, 0));

            while (queue.Count > 0)
            {
                var (node, depth) = queue.Pop();

                // Depth is checked when a node is popped, so a deep branch fails as soon as its
                // first too-deep node is reached.
                if (depth > MaxDepth)
                {
                    return false;
                }

                switch (node)
                {
                    case ParenthesizedExpressionSyntax parenthesized:
                        queue.Push((
                            parenthesized.Expression,
                            depth + 1));
                        continue;
                    // Numeric literals are leaves; string, character and boolean literals fall
                    // through to the default case.
                    case LiteralExpressionSyntax literal
                        when literal.IsKind(SyntaxKind.NumericLiteralExpression):
                        continue;
                    case PrefixUnaryExpressionSyntax unary
                        when unary.Kind() is SyntaxKind.UnaryMinusExpression or SyntaxKind.UnaryPlusExpression:
                        queue.Push((
                            unary.Operand,
                            depth + 1));
                        continue;
                    // Both operands are pushed. The push order only changes the visiting order,
                    // not the result, because any disallowed node returns false.
                    case BinaryExpressionSyntax binary
                        when binary.Kind() is SyntaxKind.AddExpression or SyntaxKind.SubtractExpression or SyntaxKind.MultiplyExpression or SyntaxKind.DivideExpression or SyntaxKind.ModuloExpression:
                        queue.Push((
                            binary.Left,
                            depth + 1));
                        queue.Push((
                            binary.Right,
                            depth + 1));
                        continue;
                    default:
                        return false;
                }
            }

            // Reached only when every visited node matched an allowed case.
            return true;
        }
    }
}
