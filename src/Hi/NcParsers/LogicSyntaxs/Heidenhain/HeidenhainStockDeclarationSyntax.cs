/*
 * Moves a stock-block definition out of a syntax piece's DataRange object and into a separate
 * StockDeclaration_ object on the same piece. Reg registers a generator that always builds a
 * parameterless instance, and MakeXmlSource writes back an empty element, so the class carries no
 * settings between XML and object. Build edits the piece's JsonObject in place and does nothing
 * when the piece holds no stock definition object.
 */
using App.Localization;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Hi.Common.XmlUtils;
using System.Xml.Linq;
using System.Runtime.CompilerServices;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.LogicSyntaxs;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /***********************************************************************************************/
    /// <summary>
    /// BLK FORM（素材定義ブロック）対話文法クラス。
    /// </summary>
    public class HeidenhainStockDeclarationSyntax :
        ISituNcSyntax
    {
        #region XML作成情報

        /// <summary>
        /// 変換規範文書 LS_StockDeclaration の SectionKey に対応する取り扱い定説キー。
        /// </summary>
        public const string SectionKey = "StockDeclaration";

        /// <summary>
        /// NC 文字列解析で使われる取り扱い定説キー。BLK FORM。
        /// </summary>
        public const string ParsingKey = "BLK FORM";

        /// <summary>
        /// 本クラスの IMakeXmlSource.XName 拡張コード生成手続きを
        /// XMakeFactory.Default に登録する静的手続き。
        /// </summary>
        /// <param name="factory"> 登録先の XMakeFactory。未指定なら XMakeFactory.Default。 </param>
        public static void Reg(XFactory factory = null)
        {
            // A null factory falls back to XFactory.Default, so calling Reg() with no argument
            // registers into the shared factory.
            factory ??= XFactory.Default;
            // The generator ignores the XML element, paths, progress and args; every instance it
            // makes is the same because the type holds no state.
            factory.Generators.TryAdd(XName,
                (XElement xml, string baseDirectory, string relFile, IProgress<IMessage> progress, object[] args) => new HeidenhainStockDeclarationSyntax());
        }

        /// <summary>
        /// この型の XmlSerializer要素を示す拡張空間名付き名前を表す文字列を取得する取得器。
        /// （XmlSerializer系拡張コードの形式）
        /// </summary>
        public static string XName { get => StringTable.CachedString3890(); }

        #endregion

        /// <summary>
        /// パラメータを伴わない構築手続き。
        /// </summary>
        public HeidenhainStockDeclarationSyntax()
        {
        }

        /// <summary>
        /// XmlSerializer文書要素からオブジェクトを作る構築手続き。
        /// </summary>
        /// <param name="src"> 対応する拡張コードを含む XmlSerializer文書要素。 </param>
        public HeidenhainStockDeclarationSyntax(XElement src)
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
            // The element has no attributes or children, which matches the XElement constructor
            // reading nothing from src.
            return new XElement(HeidenhainStockDeclarationSyntax.XName);
        }

        /// <summary>
        /// 拡張コード要素名に対応する XName 文字列。
        /// </summary>
        public string Name { get => HeidenhainStockDeclarationSyntax.XName; }

        #region ビルド

        /// <summary>
        /// 対象形式 JSON から生成する Syntax Piece への修正を適用する手続き。
        /// </summary>
        /// <param name="syntaxPieceNode"> 修正対象 JSON に対応する Syntax Piece 要素を含む LinkedListNode&lt;SyntaxPiece&gt;。 </param>
        /// <param name="ncDependencyList"> 解析依存リスト。 </param>
        /// <param name="ncDiagnosticProgress"> 変換規範文書の設定不整合（[W-CFG]）と取り扱い記述の未対応または破棄（[W-UNS]）の進捗。 </param>
        public void Build(
            Hi.Common.Collections.LazyLinkedListNode<Hi.NcParsers.Syntaxs.SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            // Build changes this JsonObject directly; no new syntax piece is created.
            var srcObj = syntaxPieceNode.Value.JsonObject;
            var srcDataRange = srcObj[XmlJson.DataRange_]?.AsObject();
            // A missing DataRange, a missing key, or a value that is not a JsonObject (for example
            // a plain string) all end here with no change and no warning.
            if (!(srcDataRange?[XmlJson.StockDeclarationJsonValue_] is JsonObject stock))
            {
                return;
            }

            // DataRange_ から素材定義の JSON を取り外して StockDeclaration_ に格納する。
            var restructured = new JsonObject
            {
                [NcSyntaxUtility.JsonKay_int_SyntaxName] = XmlJson.StockDeclarationJsonValue_,
            };
            // Each child is deep-cloned because a System.Text.Json node can have only one parent,
            // and these values are still attached to stock while the loop runs.
            foreach (var kv in stock)
            {
                // The syntax-name tag is set before the copy, so a stock entry that has its own
                // key of the same name replaces the tag here.
                restructured[kv.Key] = kv.Value?.DeepClone();
            }
            srcObj[XmlJson.StockDeclaration_] = restructured;
            // Removal comes after the copy; the originals leave DataRange, so the definition
            // exists only under StockDeclaration_.
            srcDataRange.Remove(XmlJson.StockDeclarationJsonValue_);
            // PruneEmptyEntries runs over the whole piece object after the removal, so it sees
            // DataRange without the stock key.
            SoftNcUtil.PruneEmptyEntries(srcObj);
        }

        #endregion
    }
}
