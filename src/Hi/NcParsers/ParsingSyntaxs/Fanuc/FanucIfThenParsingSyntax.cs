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
    /// Parses "IF [condition] THEN statement" into the <see cref="IfThenKey"/> section of the parsing object.
    /// The condition is left as an expression for the evaluation syntaxes; the statement is kept as text
    /// and executed by FanucIfThenSyntax only when the condition holds.
    /// </summary>
    public class FanucIfThenParsingSyntax : ISituNcSyntax, IMakeXmlSource
    {
        /// <summary>Section key of the parsed IF-THEN statement.</summary>
        public const string IfThenKey = "IfThen";
        /// <summary>Key of the statement executed when the condition holds.</summary>
        public const string ThenKey = "Then";

        static readonly Regex IfThenRegex = new(
            @"^\s*IF\s*(?<c>" + FanucControlStatementUtil.BracketExpr + @")\s*THEN\s*(?<s>.+?)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, _, _, _, _) => new FanucIfThenParsingSyntax());
        }

        public static string XName => nameof(FanucIfThenParsingSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            if (json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>() is not { } text) return;
            var m = IfThenRegex.Match(text);
            if (!m.Success) return;
            SoftNcUtil.GetOrCreateNestedObject(json)[IfThenKey] = new JsonObject
            {
                [NcSyntaxNames.Condition] = m.Groups["c"].Value,
                [ThenKey] = m.Groups["s"].Value,
            };
            SoftNcUtil.SetAndTrimUnparsedText(json, null);
        }
    }
}
