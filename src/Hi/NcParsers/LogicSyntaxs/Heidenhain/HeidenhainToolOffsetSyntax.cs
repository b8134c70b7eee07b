/*
 * Computes tool length compensation for each piece. On a piece tagged as a TOOL CALL, it adds the
 * configured height offset of the called tool to the program's length delta. On other pieces, it
 * carries forward the previous piece's compensation. Both paths go through ApplyToolOffset, which
 * writes a ToolLengthCompensation_mm_ object and passes the total on to
 * ToolHeightOffsetSyntax.ApplyHeightCompensation. That object records the tool number and the
 * program delta, so each following piece rebuilds the value from its predecessor. The chain runs
 * until the next TOOL CALL, or until a piece whose compensation came from elsewhere.
 */
using App.Localization;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Hi.Common.XmlUtils;
using System.Xml.Linq;
using System.Runtime.CompilerServices;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /***********************************************************************************************/
    /// <summary>
    /// TOOL CALL を工具長オフセット指令として扱う Syntax 修正器。
    /// </summary>
    public class HeidenhainToolOffsetSyntax : ISituNcSyntax
    {
        #region XML作成情報

        /// <summary>
        /// NC 文字列解析規範要素 TOOL CALL を表す文字列。
        /// </summary>
        public const string Term = "TOOL CALL";

        /// <summary>
        /// 工具長オフセット補正値 Delta_mm を表す文字列。
        /// </summary>
        public const string DeltaKey = "Delta_mm";

        /// <summary>
        /// 本クラスの IMakeXmlSource.XName 拡張コード生成手続きを XMakeFactory.Default に登録する静的手続き。
        /// </summary>
        /// <param name="factory"> 登録先の XMakeFactory。未指定なら XMakeFactory.Default。 </param>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (XElement xml, string baseDirectory, string relFile, IProgress<IMessage> progress, object[] args) => new HeidenhainToolOffsetSyntax());
        }

        /// <summary>
        /// この拡張型の XmlSerializer 要素名を表す拡張空間名付き名前文字列を取得する取得器。
        /// </summary>
        public static string XName { get => StringTable.CachedString3901(); }
        #endregion

        /// <summary>
        /// パラメータを伴わない工具長補正 Syntax の構築手続き。
        /// </summary>
        public HeidenhainToolOffsetSyntax()
        {
        }

        /// <summary>
        /// 拡張コードを含む XmlSerializer文書要素から Syntax 修正器を作る構築手続き。
        /// </summary>
        /// <param name="src"> 対応する拡張コードを含む XmlSerializer文書要素。 </param>
        public HeidenhainToolOffsetSyntax(XElement src)
        {
        }

        /// <summary>
        /// このオブジェクトから対応する拡張コードを含む XmlSerializer文書要素を作る手続き。
        /// </summary>
        /// <param name="baseDirectory"> 書庫ファイルの存在するディレクトリ名。 </param>
        /// <param name="relFile"> baseDirectory からの相対書庫ファイルパス。 </param>
        /// <param name="exhibitionOnly"> 展示専用情報の出力有無。 </param>
        /// <returns> 対応する拡張コードを含む新しく作った XmlSerializer文書要素。 </returns>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(HeidenhainToolOffsetSyntax.XName);
        }

        /// <summary>
        /// 拡張コード要素名に対応する XName 文字列。
        /// </summary>
        public string Name
        {
            get => HeidenhainToolOffsetSyntax.XName;
        }

        /// <summary>
        /// TOOL CALL または直前の工具長補正から工具長オフセットを復元して JSON に積む。
        /// </summary>
        /// <param name="syntaxPieceNode"> Syntax Piece 要素を含む双方向リンクリストの節点。 </param>
        /// <param name="ncDependencyList"> 解析依存リスト。 </param>
        /// <param name="ncDiagnosticProgress"> 変換規範文書の設定不整合（[W-CFG]）と取り扱い記述の未対応または破棄（[W-UNS]）の進捗。 </param>
        public void Build(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            var src = syntaxPieceNode.Value.JsonObject;
            var s0 = src[XmlJson.InputMachineState]?.AsObject();
            // Matches only an InputMachineState carrying the tag that
            // HeidenhainToolChangeSyntax.Build writes; every other piece takes the carry-forward
            // branch.
            if(s0?[NcSyntaxUtility.JsonKay_int_SyntaxName]?.GetValue<string>() == XmlJson.ToolCall_0el)
            {
                JsonValue ima = (s0[XmlJson.AutomatedControlNumber] as JsonValue);
                // Only a JsonValue holding an int counts; a tool name stored as text, or no number
                // at all, leaves tln null.
                int? tln = ima is not null && ima.TryGetValue(out int si0) ? si0 : null;
                // A missing length delta counts as 0 mm.
                double gfs =
                    SoftNcUtil.GetMachineStateDouble(s0, XmlJson.ToolLength_mm_).GetValueOrDefault();
                if (!tln.HasValue)
                {
                    ncDiagnosticProgress?.UnsupportedWarning(
                        syntaxPieceNode.Value, StringTable.CachedString3902(),
                        StringTable.CachedString3903(), null);
                }
                // Without a usable number the call still runs with tool 0, which gives a zero
                // configured offset, so the compensation equals the length delta alone.
                ApplyToolOffset(src, ncDependencyList, tln.GetValueOrDefault(), gfs, syntaxPieceNode.Value, ncDiagnosticProgress);
            }
            else if (src[XmlJson.ToolLengthCompensation_mm_]?.AsObject() == null)
            {
                // Previous is null on the first piece; the tag check below then ends the chain
                // there.
                var mjk = syntaxPieceNode.Previous?.Value.JsonObject[XmlJson.ToolLengthCompensation_mm_]?.AsObject();
                // Compensation is inherited only when the previous piece's object carries the TOOL
                // CALL tag that ApplyToolOffset writes.
                if (mjk?[NcSyntaxUtility.JsonKay_int_SyntaxName]?.GetValue<string>() != XmlJson.ToolCall_0el)
                {
                    return;
                }
                // Reads back the tool number and program delta that ApplyToolOffset stored under
                // these same keys.
                int nsx = (int)SoftNcUtil.GetMachineStateDouble(mjk, StringTable.CachedString3034()).GetValueOrDefault();
                double ofz =
                    SoftNcUtil.GetMachineStateDouble(mjk, XmlJson.Tool_mm_).GetValueOrDefault();
                // No piece or progress is passed, so a missing offset configuration is reported
                // only on the TOOL CALL piece, not again on each piece that inherits from it.
                ApplyToolOffset(src, ncDependencyList, nsx, ofz);
            }
        }

        /// <summary>
        /// 工具番号と NC プログラム上の Z オフセットから工具長補正用 JSON を作る。
        /// </summary>
        /// <param name="src"> TOOL CALL 文章の JSON オブジェクト。 </param>
        /// <param name="ncDependencyList"> 解析依存リスト。 </param>
        /// <param name="toolNo"> 呼び出される工具番号。 </param>
        /// <param name="programZOffset_mm"> NC プログラム上の Z オフセット値。 </param>
        /// <param name="syntaxPiece"> 警告位置の情報源。直前の補正を引き継ぐ呼出しでは未指定である。 </param>
        /// <param name="ncDiagnosticProgress"> 変換規範文書の設定不整合（[W-CFG]）の進捗。直前の補正を引き継ぐ呼出しでは未指定である。 </param>
        private static void ApplyToolOffset(
            JsonObject src,
            List<INcDependency> ncDependencyList,
            int toolNo,
            double programZOffset_mm,
            Hi.NcParsers.Syntaxs.SyntaxPiece syntaxPiece = null,
            NcDiagnosticProgress ncDiagnosticProgress = null)
        {
            // Only the first IToolOffsetConfig in the dependency list is consulted; if there is
            // none, the tool is treated like one the configuration does not know.
            var kw = ncDependencyList.OfType<IToolOffsetConfig>().FirstOrDefault();
            double toolPositionOffset;
            // Tool 0 takes a zero offset without looking up the configuration and without a
            // warning.
            if (toolNo == 0)
            {
                toolPositionOffset = 0;
            }
            else if (kw is null || !kw.TryGetToolHeightOffset_mm(toolNo, out toolPositionOffset))
            {
                toolPositionOffset = 0;
                // The offset falls back to 0 mm; the warning's arguments are the tool number, one
                // of two texts chosen by whether kw is null, and the program delta.
                ncDiagnosticProgress?.ConfigurationWarningFmt(
                    syntaxPiece,
                    StringTable.CachedString3904(),
                    FormattableStringFactory.Create(
                        StringTable.CachedString3905(),
                        toolNo,
                        toolNo,
                        kw is null ? StringTable.CachedString3020() : StringTable.CachedText17(),
                        programZOffset_mm),
                    null);
            }
            // Example: a configured height offset of 120.0 mm for tool 5 and a length delta of 0.2
            // mm give 120.2 mm; with no configuration entry the result is 0.2 mm.
            var tln =
                toolPositionOffset + programZOffset_mm;
            // The object keeps its inputs beside the total, and these inputs are what the
            // carry-forward branch of Build reads on the next piece.
            src[XmlJson.ToolLengthCompensation_mm_] = new JsonObject
            {
                [StringTable.GetString572()] = tln,
                [NcSyntaxUtility.JsonKay_int_SyntaxName] = XmlJson.ToolCall_0el,
                [StringTable.CachedString3034()] = toolNo,
                [XmlJson.Tool_mm_] = programZOffset_mm
            };
            // The same total is handed to ToolHeightOffsetSyntax.ApplyHeightCompensation after the
            // compensation object has been written to src.
            ToolHeightOffsetSyntax.ApplyHeightCompensation(src, tln);
        }
    }
}
