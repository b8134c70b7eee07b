/*
 * Turns the TOOL CALL entry in a piece's DataRange into an InputMachineState object. That object
 * holds the tool number, a tool-change flag, a syntax-name tag and any length or radius deltas.
 * The tag is what HeidenhainToolOffsetSyntax.Build looks for, so this Build must run on a piece
 * before that one for an offset to be computed from the call. Values may arrive as numbers or as
 * text; each is first read as a double and only then handled as a string. Problems are reported
 * through the diagnostic progress, and when that is null they produce no warning at all.
 */
using App.Localization;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using System.Runtime.CompilerServices;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /***********************************************************************************************/
    /// <summary>
    /// TOOL CALL 対話文法クラス。
    /// </summary>
    public class HeidenhainToolChangeSyntax :
        ISituNcSyntax
    {
        #region XML作成情報

        /// <summary>
        /// NC 文字列解析規範要素 TOOL CALL を表す文字列。
        /// </summary>
        private const string CallText = "TOOL CALL";

        /// <summary>
        /// NC 文字列解析規範要素 TOOL CALL を表す文字列。
        /// </summary>
        public const string Term = HeidenhainToolChangeSyntax.CallText;

        /// <summary>
        /// 本クラスの IMakeXmlSource.XName 拡張コード生成手続きを
        /// XMakeFactory.Default に登録する静的手続き。
        /// </summary>
        /// <param name="factory"> 登録先の XMakeFactory。未指定なら XMakeFactory.Default。 </param>
        public static void Reg(XFactory factory = null)
        {
            // As with the other syntaxes, a null factory means XFactory.Default and the generator
            // ignores all of its arguments.
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName,
                (XElement xml, string baseDirectory, string relFile, IProgress<IMessage> progress, object[] args) => new HeidenhainToolChangeSyntax());
        }

        /// <summary>
        /// この型の XmlSerializer要素を示す拡張空間名付き名前を表す文字列を取得する取得器。
        /// （XmlSerializer系拡張コードの形式）
        /// </summary>
        public static string XName { get => StringTable.CachedString3892(); }
        #endregion

        /// <summary>
        /// パラメータを伴わない構築手続き。
        /// </summary>
        public HeidenhainToolChangeSyntax()
        {
        }

        /// <summary>
        /// XmlSerializer文書要素からオブジェクトを作る構築手続き。
        /// </summary>
        /// <param name="src"> 対応する拡張コードを含む XmlSerializer文書要素。 </param>
        public HeidenhainToolChangeSyntax(XElement src)
        {
        }

        /// <summary>
        /// このオブジェクトから対応する拡張コードを含む XmlSerializer文書要素を作る手続き。
        /// </summary>
        /// <param name="baseDirectory"> 書庫ファイルの存在するディレクトリ名。 </param>
        /// <param name="relFile"> baseDirectory からの相対書庫ファイルパス。 </param>
        /// <param name="exhibitionOnly"> 展示専用情報の出力有無。 </param>
        /// <returns> 対応する拡張コードを含む新しく作った XmlSerializer文書要素。 </returns>
        public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly ) 
        { 
            return new XElement(HeidenhainToolChangeSyntax.XName); 
        }

        /// <summary>
        /// 拡張コード要素名に対応する XName 文字列。
        /// </summary>
        public string Name 
        { 
            get => HeidenhainToolChangeSyntax.XName; 
        }

        /// <summary>
        /// TOOL CALL の工具番号を Syntax Piece の InputMachineState に積む手続き。
        /// </summary>
        /// <param name="syntaxPieceNode"> 修正対象 JSON に対応する Syntax Piece 要素を含む LinkedListNode&lt;SyntaxPiece&gt;。 </param>
        /// <param name="ncDependencyList"> 解析依存リスト。 </param>
        /// <param name="ncDiagnosticProgress"> 変換規範文書の設定不整合（[W-CFG]）と取り扱い記述の未対応または破棄（[W-UNS]）の進捗。 </param>
        public void Build(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            var srcObj = syntaxPieceNode.Value.JsonObject;
            var isrcOpe = srcObj[XmlJson.DataRange_]?.AsObject();
            // Returns without touching the piece when there is no DataRange or its TOOL CALL entry
            // is not an object.
            if(! (isrcOpe?[XmlJson.ToolCall_0el] is JsonObject srcVal))
            {
                return;
            }
            var si = syntaxPieceNode.Value;
            var destInputIs = new JsonObject();
            // The tool number has three outcomes: absent gives a warning and no
            // AutomatedControlNumber key, a numeric value is rounded to an int, and anything else
            // is kept as text.
            var utjNumber = srcVal[XmlJson.Number_];
            double? automatedControlNumber =
                utjNumber is null ? default :
                JsonUtil.GetDouble(utjNumber);
            if(utjNumber is null)
            {
                ncDiagnosticProgress?.UnsupportedWarning(
                    si, StringTable.CachedString3893(),
                    StringTable.CachedString3894(), default);
            }
            else if (automatedControlNumber.HasValue)
            {
                // Math.Round uses banker's rounding by default, so 3.5 becomes 4 but 2.5 becomes
                // 2.
                destInputIs[XmlJson.AutomatedControlNumber] = (int)Math.Round(automatedControlNumber.Value);
            }
            else
            {
                // Reached when GetDouble gives no value; text such as "12" is stored as the int
                // 12, while text that is not an integer is stored unchanged as a string, which
                // HeidenhainToolOffsetSyntax later treats as having no tool number.
                string s = utjNumber.GetValue<string>();
                destInputIs[XmlJson.AutomatedControlNumber] =
                    int.TryParse(s, out var si0) ? si0 : s;
            }

            destInputIs[XmlJson.ToolChange] = true;
            destInputIs[NcSyntaxUtility.JsonKay_int_SyntaxName] = XmlJson.ToolCall_0el;
            // The machine state is attached before the optional fields are read, and later steps
            // keep adding to destInputIs through the same reference.
            srcObj[XmlJson.InputMachineState] = destInputIs;

            // The process number is written back into DataRange, not into the machine state, and
            // it stays there after the TOOL CALL entry is removed at the end.
            var utjLunbr = srcVal[XmlJson.ProcessNumber_];
            if(utjLunbr != null)
            {
                double? tim = JsonUtil.GetDouble(utjLunbr);
                isrcOpe[XmlJson.ProcessNumber_] =
                    tim.HasValue ? tim.Value :
                    FloatTagValueSyntax.ToFloat(utjLunbr.GetValue<string>());
            }

            string tMet = srcVal[XmlJson.SpindleDirection_]?.GetValue<string>();
            // Only a missing direction, or one equal to ClockWise ignoring case, passes quietly;
            // any other text triggers a warning, is not stored, and does not stop the build.
            if (tMet is not null && !tMet.Equals(XmlJson.ClockWise, StringComparison.OrdinalIgnoreCase))
            {
                ncDiagnosticProgress?.UnsupportedWarningFmt(
                    si, StringTable.CachedString3895(),
                    FormattableStringFactory.Create(StringTable.CachedString3896(), tMet), null);
            }

            // Length and radius deltas share one path: a value that cannot be read as a double is
            // reported and skipped with continue, so its key is never written.
            foreach (var da in new[] { XmlJson.ToolLength_mm_, XmlJson.ToolRadius_mm_ })
            {
                var ut = srcVal[da];
                if(ut is not null)
                {
                    var tim = JsonUtil.GetDouble(ut);
                    // text keeps a printable form of the value for the warnings; numeric input is
                    // formatted with the invariant culture, so 0.5 prints as 0.5 under any locale.
                    string text = tim.HasValue ? tim.Value.ToString(CultureInfo.InvariantCulture) : ut.GetValue<string>();
                    if (!tim.HasValue)
                    {
                        // Parsing uses the invariant culture without thousands separators, so
                        // "1.25" gives 1.25 but "1,25" fails and is reported.
                        if (double.TryParse(
                            text,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out var tfl))
                        {
                            tim = tfl;
                        }
                        else
                        {
                            ncDiagnosticProgress?.UnsupportedWarningFmt(
                                si, StringTable.CachedString3897(),
                                FormattableStringFactory.Create(StringTable.CachedString3898(), da, text), null);
                            continue;
                        }
                    }
                    double dou = tim.Value;
                    // Each delta is stored under the same key it had in the TOOL CALL entry.
                    destInputIs[da] = dou;
                    // A nonzero radius delta is still stored; the warning only reports it, and a
                    // zero radius passes without a warning.
                    if (da == XmlJson.ToolRadius_mm_ && dou != 0)
                    {
                        ncDiagnosticProgress?.UnsupportedWarningFmt(
                            si, StringTable.CachedString3899(),
                            FormattableStringFactory.Create(StringTable.CachedString3900(), text), null);
                    }
                }
            }

            // Removal comes last, after every field of srcVal has been read; PruneEmptyEntries
            // then runs over the whole piece object.
            isrcOpe.Remove(XmlJson.ToolCall_0el);
            SoftNcUtil.PruneEmptyEntries(srcObj);
        }
    }
}
