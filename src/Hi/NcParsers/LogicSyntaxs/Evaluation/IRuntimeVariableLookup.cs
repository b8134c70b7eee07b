using Hi.Common.Collections;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;

namespace Hi.NcParsers.LogicSyntaxs.Evaluation
{
    /// <summary>
    /// 評価中のノードと依存関係をもとに変数の値を引くルックアップインターフェースです。
    /// </summary>
    public interface IRuntimeVariableLookup
    {
        /// <summary>
        /// 変数名に対応する値を取得します。
        /// </summary>
        /// <param name="key"> 変数名 </param>
        /// <param name="node"> 評価対象のノード </param>
        /// <param name="dependencies"> 依存関係 </param>
        /// <returns> 値（取得できない場合は null） </returns>
        double? Get(string key, LazyLinkedListNode<SyntaxPiece> node, IReadOnlyList<INcDependency> dependencies);
    }
}
