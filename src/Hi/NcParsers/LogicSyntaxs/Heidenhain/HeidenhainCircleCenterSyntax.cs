/*
 * Keeps a per-line zero point shift position under a section key, carrying the previous line's
 * position forward and updating it from this line's entry. A line without the entry gets a deep
 * clone of the previous position. A line with the entry either takes the last program position as
 * a whole, or updates the X, Y and Z keys one at a time. The entry is then removed from the line
 * and emptied containers are pruned.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /// <summary>ヘーデンハインのゼロ点移動位置を行ごとに引き継ぎ, 当該行で指令された軸値で更新する.</summary>
    public class HeidenhainCircleCenterSyntax : ISituNcSyntax
    {
        #region プロパティ

        /// <summary>
        /// 部品目のXML要素名
        /// </summary>
        public static string XName => StringTable.akG();

        #endregion

        #region 公開プロパティ

        /// <summary>ゼロ点移動位置を保持するセクションのキー.</summary>
        public const string SectionKey = "HeidenhainCircleCenter";

        #endregion

        #region 公開メソッド

        /// <summary>
        /// A null factory falls back to the default one, and TryAdd leaves an existing registration
        /// under XName unchanged.
        /// </summary>
        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;

            factory.Generators.TryAdd(XName, (XElement src, string baseDirectory, string relFile, IProgress<IMessage>? progress, object[]? args)
                => new HeidenhainCircleCenterSyntax());
        }

        #endregion

        public HeidenhainCircleCenterSyntax()
        {
        }

        public HeidenhainCircleCenterSyntax(XElement src)
        {
        }

        /// <summary>
        /// プロジェクトファイルへＸＭＬ要素に変換する
        /// </summary>
        /// <param name="baseDirectory"></param>
        /// <param name="relFile"></param>
        /// <param name="exhibitionOnly">True：展示専用フォーマットで出力する</param>
        /// <returns></returns>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }


        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
        {
            var jo = syntaxPieceNode.Value.JsonObject;
            var cpcJo = jo[StringTable.CachedText293()]?.AsObject();
            var c7Jo = cpcJo?[StringTable.dA()]?.AsObject();
            var prevCcc = syntaxPieceNode.Previous?.Value.JsonObject[StringTable.akg()]?.AsObject();

            if (c7Jo is null)
            {
                // The previous position is cloned so that later edits on this line cannot change
                // the earlier line.
                if (prevCcc is not null) jo[StringTable.akg()] = prevCcc.DeepClone();
                return;
            }

            // 指定があれば現在のプログラム位置を採り, なければ軸ごとに当該行の値か直前の値を引き継ぐ
            var ccc = new JsonObject();
            // The StringTable.aed() entry selects the current program position for all three axes
            // and ignores any axis values on the line.
            if (c7Jo[StringTable.aed()] != null)
            {
                vec3d_t last = ProgramXyzUtil.GetLastProgramXyz(syntaxPieceNode);
                ccc[StringTable.CachedText152()] = last.X;
                ccc[StringTable.CachedText153()] = last.Y;
                ccc[StringTable.CachedText154()] = last.Z;
            }
            else
            {
                foreach (string axis in new[] { StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154() })
                {
                    // The line's value takes priority over the previous one; for example, previous
                    // X 10, Y 5 with Y 7 on the line gives X 10, Y 7, and an axis absent from both
                    // is left out.
                    if ((c7Jo[axis] ?? prevCcc?[axis]) is JsonNode value)
                        ccc[axis] = value.DeepClone();
                }
            }
            jo[StringTable.akg()] = ccc;
            // The entry is consumed here, so the null-forgiving access relies on the check above
            // that found it.
            cpcJo!.Remove(StringTable.dA());
            SoftNcUtil.PruneEmptyEntries(jo);
        }
    }
}
