/*
 * Recognises cycle 8 (MIRROR) and records its axis letters. Build runs only when the macro's cycle
 * index is 8. It collects standalone X/Y/Z/A/B/C tokens from the unparsed text, and also from the
 * title when the title does not begin with MIRROR. It commits only if nothing but those tokens and
 * whitespace remains. It then appends a MirroredAxes entry to the macro's Cycls array and clears
 * the unparsed text.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs
{
    /// <summary>
    /// Heidenhainの加工サイクル 8 (MIRROR) のソースコード部。
    /// </summary>
    public class HeidenhainMirrorCyclSyntax :
        ISituNcSyntax
    {
        public const int CyclNumber = 8;
        public const string TitleConst = "MIRROR";

        /// <summary>
        /// A single axis letter not preceded by a letter or digit and not followed by a letter,
        /// digit, '.', '+' or '-'; "X Y" matches twice, while "X+1" and "XY" match nothing.
        /// </summary>
        private const string AxisRegexString =
            @"(?<![A-Za-z0-9])([XYZABC])(?![A-Za-z0-9.+-])";

        /// <summary>
        /// Also registers HeidenhainCyclDefSyntax in the same factory; TryAdd leaves existing
        /// generators in place.
        /// </summary>
        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            HeidenhainCyclDefSyntax.Reg(factory);
            factory.Generators.TryAdd(
                XName,
                (d, l, u, p, os) => new HeidenhainMirrorCyclSyntax()
            );
        }

        public static string XName => Properties.Resources.N_HeidenhainMirrorCyclSyntax;

        public HeidenhainMirrorCyclSyntax()
        {
        }

        public HeidenhainMirrorCyclSyntax(XElement src)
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

            // 加工サイクル8 (MIRROR) のみを対象とする
            if (macro?[CommonPropertyName.CyclIndex]?.GetValue<int>() != CyclNumber)
                return;

            string unparsedText = pieceObj[CommonPropertyName.UnparsedText]?.GetValue<string>() ?? string.Empty;
            string? title = macro[CommonPropertyName.Title]?.GetValue<string>();

            string raw = unparsedText;
            // A title that begins with MIRROR carries no axes and is dropped; any other title is
            // scanned too, so its axis letters count.
            if (title is not null && !title.StartsWith(TitleConst, StringComparison.OrdinalIgnoreCase))
            {
                raw = title + Environment.NewLine + unparsedText;
            }

            var axes = new JsonArray();
            // Letters are upper-cased and duplicates kept, so "x X" gives ["X","X"]; empty text
            // gives an empty array.
            foreach (Match m in Regex.Matches(raw, AxisRegexString, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                axes.Add(m.Groups[1].Value.ToUpperInvariant());
            }

            string residue = Regex.Replace(raw, AxisRegexString, string.Empty, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Any other content, such as "X+1", leaves the whole piece untouched, including
            // CyclIndex and Title.
            if (!string.IsNullOrWhiteSpace(residue))
                return;

            // ---- 書き戻し ----
            macro.Remove(CommonPropertyName.CyclIndex);
            macro.Remove(CommonPropertyName.Title);

            // A Cycls value that is missing or not an array is replaced by a new array.
            if (macro[CommonPropertyName.Cycls] is not JsonArray cycls)
            {
                cycls = new JsonArray();
                macro[CommonPropertyName.Cycls] = cycls;
            }
            // Appends rather than overwrites, so mirror entries added earlier to the same macro
            // are kept.
            cycls.Add(new JsonObject { [CommonPropertyName.MirroredAxes] = axes });
            SoftNcUtil.SetAndTrimUnparsedText(pieceObj, string.Empty);
        }

    }
}
