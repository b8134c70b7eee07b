/*
 * Turns an Heidenhain CYCL DEF piece whose macro carries a cycle index into a single
 * MachiningCycle object, and skips the indices listed in CyclIndexs. Build joins the macro title
 * and the piece's leftover unparsed text. It strips out every numeric-parameter assignment into an
 * Args map, keeping each value's original text under UnparsedFloatTags. It keeps the first
 * remaining line as the title and the other non-empty lines as Params. It then replaces CyclIndex
 * and Title in the macro with the new object and clears the unparsed text.
 */
using App.Motion;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs
{
    /// <summary>
    /// Heidenhainの加工サイクル (CYCL DEF) のソースコード部。
    /// サイクル番号・タイトル・パラメータ行・数値引数を MachiningCycle に収める。
    /// </summary>
    public class HeidenhainMachiningCycleSyntax :
        ISituNcSyntax
    {

        public const string MachiningCycleKey = "MachiningCycle";
        public static string NumberKey => App.Localization.StringTable.Ws();
        public const string TitleKey = "Title";
        public const string ParamsKey = "Params";
        public static string ArgsKey => App.Localization.StringTable.CachedText211();

        /// <summary>
        /// Cycle indices Build leaves untouched; it returns before reading anything else.
        /// </summary>
        private static readonly int[] CyclIndexs = { 7, 32, 247 };
        /// <summary>
        /// Matches an optional SYMBOLIC.PARAM. prefix, the NumericParams name, the parameter digits
        /// (group 1), '=' and a float (group 2), ignoring case; for example NumericParams + "5 =
        /// 2.5" yields group 1 "5" and group 2 "2.5".
        /// </summary>
        private static readonly Regex SpacselutypedataRegex = new(
            @"\b(?:SYMBOLIC\.PARAM\.)?" + Regex.Escape(CommonPropertyName.NumericParams) + @"(\d+)\s*=\s*(" + FloatTagValueSyntax.RegexString + ")",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Uses XFactory.Default when no factory is given; TryAdd keeps an existing generator under
        /// XName, so repeated registration is harmless.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(
                XName,
                (d, l, u, p, os2) => new HeidenhainMachiningCycleSyntax()
                );
        }

        public static string XName => Properties.Resources.N_HeidenhainMachiningCycleSyntax;

        public HeidenhainMachiningCycleSyntax()
        {
        }

        /// <summary>
        /// The syntax has no settings, so the source element is not read.
        /// </summary>
        public HeidenhainMachiningCycleSyntax(XElement src)
        {
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }

        public string Name => XName;

        public void Build(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            var pieceObj = syntaxPieceNode.Value.JsonObject;

            var macro = pieceObj[CommonPropertyName.Macro]?.AsObject();

            var cyclindex = macro?[CommonPropertyName.CyclIndex]?.GetValue<int>();
            // The piece is left as it is when the macro or an integer cycle index is missing, or
            // when the index is excluded; past this line macro is non-null.
            if (cyclindex is not { } ci || CyclIndexs.Contains(ci)) return;

            var title = macro[CommonPropertyName.Title]?.GetValue<string>() ?? string.Empty;
            var unparsedText = pieceObj[CommonPropertyName.UnparsedText]?.GetValue<string>() ?? string.Empty;

            // With no unparsed text the title alone is scanned; an empty title still yields a
            // leading empty line, so no Title key is written.
            string raw = unparsedText.Length == 0
                ? title
                : title + Environment.NewLine + unparsedText;

            var machiningCycleJsonObj = new JsonObject
            {
                [NumberKey] = ci
            };

            JsonObject? floatTagValues = null;
            JsonObject? floatTagUnparsedValues = null;
            // Each parameter match is recorded and then deleted from the text, so only free text
            // remains for the title and Params lines.
            string spacselutypedata = SpacselutypedataRegex.Replace(
                raw,
                ma => {
                    var paramString = CommonPropertyName.NumericParams + ma.Groups[1].Value;
                    var floatTagValueString = ma.Groups[2].Value;
                    floatTagValues ??= [];
                    floatTagValues[paramString] = FloatTagValueSyntax.ToFloat(floatTagValueString);
                    // Resolved once, on the first match, so a cycle without parameters adds no
                    // UnparsedFloatTags entry.
                    floatTagUnparsedValues ??= JsonUtil.CallJsonObjectByPath(
                        SoftNcUtil.GetOrCreateNestedObject(pieceObj),
                        new SingleEnumerable<string>(CommonPropertyName.UnparsedFloatTags));
                    // Keeps the value exactly as written, alongside the number that ToFloat gives
                    // for it.
                    floatTagUnparsedValues[paramString] = floatTagValueString;
                    return string.Empty;
                });

            // Splitting on LF and trimming CR handles both CRLF and LF line ends.
            var machiningCyclMsgs = Regex.Split(spacselutypedata, "\n")
                .Select(l => l.Trim('\r', ' ', '\t'))
                .ToList();

            if (machiningCyclMsgs.Count > 0 && machiningCyclMsgs[0].Length > 0)
                machiningCycleJsonObj[TitleKey] = machiningCyclMsgs[0];

            // Lines emptied by parameter removal are dropped, so "A\nQ1=2\nB" (with Q1=2 matching)
            // gives Params "A" and "B" on separate lines.
            var paramLines = machiningCyclMsgs.Skip(1).Where(l => l.Length > 0);
            var paramMsg = string.Join(Environment.NewLine, paramLines);

            if (paramMsg.Length > 0)
                machiningCycleJsonObj[ParamsKey] = paramMsg;

            // Args is written only when at least one parameter matched.
            if (floatTagValues is not null)
                machiningCycleJsonObj[ArgsKey] = floatTagValues;

            // ---- 書き戻し ----
            macro.Remove(CommonPropertyName.CyclIndex);
            macro.Remove(CommonPropertyName.Title);
            macro[CommonPropertyName.MachiningCycle] = machiningCycleJsonObj;
            // All of the text now lives in the MachiningCycle object, so nothing is left for later
            // syntaxes to parse.
            SoftNcUtil.SetAndTrimUnparsedText(pieceObj, string.Empty);
        }

    }
}
