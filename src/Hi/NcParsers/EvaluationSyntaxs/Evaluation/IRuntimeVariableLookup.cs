/*
 * Runtime lookups can produce XML sources and resolve a variable key to a nullable double.
 */
using Hi.CutterLocations;
using Hi.Geom;
using Hi.Collision;
using Hi.Common.Collections;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;

namespace Hi.NcParsers.EvaluationSyntaxs.Evaluation
{
    /// <summary>
    /// 运行时求值期的变量解析器 —— 与<see cref="IVariableLookup"/>并列。
    /// 返回 null 意味"无法解析"。
    /// </summary>
    public interface IRuntimeVariableLookup : IMakeXmlSource
    {
        /// <summary>
        /// Besides the key, the call receives the current SyntaxPiece node of the lazy linked list
        /// and the read-only dependency list. The result can therefore depend on where evaluation
        /// is in the program and on which dependencies are present.
        /// </summary>
        double? Get(string key, LazyLinkedListNode<SyntaxPiece> node, IReadOnlyList<INcDependency> dependencies);
    }
}
