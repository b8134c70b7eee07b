/*
 * Recognizes a program head at the start of a block: an "O" or ":" (either case) followed by
 * digits. Build matches it against the block's unparsed text, writes a program-boundary object
 * carrying the program number, and passes the text after the number back as the new unparsed text,
 * so later syntaxes on the same block still see the rest.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.Fanuc
{
    /// <summary>
    /// Program number: a block that starts with "O" or ":" and digits (O1234) names the program that
    /// follows. The number is recorded under <see cref="NcKeyNames.ProgramBoundary"/>.
    /// </summary>
    public class FanucProgramNumberSyntax : ISituNcSyntax, IMakeXmlSource
    {
        /// <summary>Value of <see cref="NcKeyNames.ProgramOrInitialize"/> for a program head.</summary>
        public const string ProgramValue = "Program";
        /// <summary>Key of the program number.</summary>
        public const string ProgramNumberKey = "ProgramNumber";

        /// <summary>
        /// The lookahead rejects a number followed by another digit or a dot, so "O12.5" does not
        /// match at all, while "O1234 (MAIN)" matches with n = 1234.
        /// </summary>
        static readonly Regex HeadRegex = new(@"^\s*[O:](?<n>\d+)(?![\d.])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, _, _, _, _) => new FanucProgramNumberSyntax());
        }

        public static string XName => nameof(FanucProgramNumberSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            if (json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>() is not { } text) return;
            var m = HeadRegex.Match(text);
            if (!m.Success) return;
            // Written at the top level of the parsing object, not in the nested section that the
            // Fanuc statement syntaxes use.
            json[NcKeyNames.ProgramBoundary] = new JsonObject
            {
                [NcKeyNames.ProgramOrInitialize] = ProgramValue,
                [ProgramNumberKey] = int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture),
            };
            // The pattern is anchored at the start, so this keeps everything after the digits; for
            // "O1234 (MAIN)" that is " (MAIN)".
            SoftNcUtil.SetAndTrimUnparsedText(json, text[(m.Index + m.Length)..]);
        }
    }
}
