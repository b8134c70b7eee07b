/*
 * Rewrites integers that follow chosen tags in a syntax piece's value text as decimals, scaled by
 * an implied number of decimal places. Reg registers an XML factory that reads
 * ImpliedDecimalPlaces and a comma-separated Tags list, and MakeXmlSource writes those two
 * settings back out. Build builds a regex from the tags, divides each captured integer by
 * 10^ImpliedDecimalPlaces, and stores the new text only when it changed.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using P = Hi.NcParsers.Properties.Resources;

namespace Hi.NcParsers.ParsingSyntaxs
{
    public class ShrinkIfNoDecimalPointSyntax : ISituNcSyntax, IMakeXmlSource
    {
        static public void Reg(XFactory? factory = default)
        {
            if (factory == default) { factory = XFactory.Default; }

            factory.Generators.TryAdd(XName, (XElement elm, string baseDirectory, string relFile, IProgress<IMessage> m, params object?[]? args) =>
            {
                // A missing or unparsable element falls back to 3, the same as the constructor
                // default.
                int impliedDecimalPlaces = int.TryParse(elm.Element(P.ImpliedDecimalPlaces)?.Value, out int v) ? v : 3;

                var tagString = elm.Element(P.Tags)?.Value;
                // Empty entries are dropped and each entry is trimmed, so stray spaces around
                // commas are harmless.
                var tags = tagString?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)?.ToList();

                ShrinkIfNoDecimalPointSyntax syntax = new()
                {
                    ImpliedDecimalPlaces = impliedDecimalPlaces,
                };

                // With no Tags element, the constructor's default tags stay in place.
                if (tags != null)
                {
                    syntax.Tags = tags;
                }

                return syntax;
            });
        }

        static public string XName => P.ShrinkIfNoDecimalPointSyntax;

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            var elm_new = new XElement(XName,
                new XElement(P.ImpliedDecimalPlaces, ImpliedDecimalPlaces),
                new XElement(P.Tags, string.Join(P.SpaceComma, Tags))
            );
            return elm_new;
        }

        public string Name => XName;

        public List<string> Tags { get; set; }
        public int ImpliedDecimalPlaces { get; set; }

        public ShrinkIfNoDecimalPointSyntax()
        {
            Tags = [P.M, P.D, P.H];
            ImpliedDecimalPlaces = 3;
        }

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var o = syntaxPieceNode.Value.JsonObject;
            var s = o[P.value]?.GetValue<string>();
            if (s == null)
            {
                return; // 値がなければ何もしない
            }

            // 小数点分の除数を計算（例：3桁なら 10^3 = 1000）
            double factor = Math.Pow(10, ImpliedDecimalPlaces);

            // 動的な正規表現を作成
            // (タグ)(数字列)
            string tagPattern = P.Group_ + string.Join(P.Vertical, Tags.Select(Regex.Escape)) + P.GroupClose;
            // Escaping keeps tag text literal inside the alternation. Group 1 is the tag and group
            // 2 is the number capture.
            string pattern = SoftNcUtil.RegexFlagPrefix + tagPattern + P.NumberCapture;

            // 置換実行
            string result = Regex.Replace(s, pattern, m =>
            {
                var prefix = m.Groups[1].Value; // タグ
                // Text that int.TryParse rejects, including values beyond int range, keeps the
                // original match.
                if (int.TryParse(m.Groups[2].Value, out int valInt))
                {
                    // With 3 places, a captured "1500" becomes 1500 / 1000 = 1.5.
                    double valDouble = valInt / factor;
                    // The invariant culture always writes '.' as the separator. A whole result
                    // such as 2000 / 1000 prints as "2", with no point.
                    return prefix + valDouble.ToString(CultureInfo.InvariantCulture);
                }
                return m.Value; // 変換不可なら維持
            }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // When nothing was replaced, the JSON node is left untouched.
            if (result != s)
            {
                o[P.value] = result;
            }
        }
    }
}
