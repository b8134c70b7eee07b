using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.Fanuc
{
    /// <summary>
    /// Parses "GOTO n" and "IF [condition] GOTO n" into the <see cref="NcSyntaxNames.Goto"/> section of the
    /// parsing object: the statement text, the destination and the condition, both left as expressions
    /// for the evaluation syntaxes (the jump itself is taken by FanucGotoSyntax).
    /// </summary>
    public class FanucGotoParsingSyntax : ISituNcSyntax, IMakeXmlSource
    {
        static readonly Regex GotoRegex = new(
            @"^\s*(?:IF\s*(?<c>" + FanucControlStatementUtil.BracketExpr + @")\s*)?GOTO\s*(?<d>\d+|#\d+|" + FanucControlStatementUtil.BracketExpr + @")\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, _, _, _, _) => new FanucGotoParsingSyntax());
        }

        public static string XName => nameof(FanucGotoParsingSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            if (json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>() is not { } text) return;
            var m = GotoRegex.Match(text);
            if (!m.Success) return;
            var gotoJo = new JsonObject
            {
                [NcSyntaxNames.Serial] = m.Value.Trim(),
                [NcSyntaxNames.Destination] = m.Groups["d"].Value,
            };
            if (m.Groups["c"].Success)
                gotoJo[NcSyntaxNames.Condition] = m.Groups["c"].Value;
            SoftNcUtil.GetOrCreateNestedObject(json)[NcSyntaxNames.Goto] = gotoJo;
            SoftNcUtil.SetAndTrimUnparsedText(json, null);
        }
    }
}
