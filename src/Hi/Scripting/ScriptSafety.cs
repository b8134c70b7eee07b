/*
 * Holds the outcome of a script check as two lists: rejected calls with their line and column, and
 * compile-time diagnostics. Passed is true only when both lists are empty. ToCompilationError
 * turns the diagnostics into a Roslyn CompilationErrorException whose message is the first error,
 * formatted for the current culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Scripting;

namespace Hi.Scripting
{
    /// <summary>
    /// 脚本校验中被拒绝的一处调用及其位置。
    /// </summary>
    /// <param name="Subject">引发拒绝的调用表达式。</param>
    /// <param name="Line">所在行。</param>
    /// <param name="Column">所在列。</param>
    public sealed record ScriptRejection(
        string Subject,
        int Line,
        int Column);
    /// <summary>
    /// 脚本校验结果：越界调用（<see cref="Rejections"/>）与编译期错误（<see cref="CompileErrors"/>）。
    /// </summary>
    public sealed class ScriptCheckResult
    {
        /// <summary>
        /// 构造校验结果。
        /// </summary>
        /// <param name="rejections">越界调用 Rejections</param>
        /// <param name="compileErrors">编译期错误 CompileErrors</param>
        internal ScriptCheckResult(
            IReadOnlyList<ScriptRejection> rejections,
            IReadOnlyList<Diagnostic> compileErrors)
        {
            this.Rejections = rejections;
            this.CompileErrors = compileErrors;
        }

        /// <summary>
        /// 越界调用。
        /// </summary>
        public IReadOnlyList<ScriptRejection> Rejections { get; }

        /// <summary>
        /// 编译期错误。
        /// </summary>
        public IReadOnlyList<Diagnostic> CompileErrors { get; }

        /// <summary>
        /// The two lists are independent, so a script that compiles can still fail through its
        /// rejections alone.
        /// </summary>
        public bool Passed
            => this.Rejections.Count == 0 && this.CompileErrors.Count == 0;

        /// <summary>
        /// 以首个编译期错误为消息构造 <see cref="CompilationErrorException"/>。
        /// </summary>
        public CompilationErrorException ToCompilationError()
        {
            // Indexing the first error requires CompileErrors to hold at least one entry. ToArray
            // makes a new array, which AsImmutableArray then wraps without copying it again.
            return new CompilationErrorException(
                CSharpDiagnosticFormatter.Instance.Format(
                    this.CompileErrors[0],
                    CultureInfo.CurrentCulture),
                System.Runtime
                    .InteropServices
                    .ImmutableCollectionsMarshal
                    .AsImmutableArray(
                        this.CompileErrors.ToArray()));
        }
    }
}
