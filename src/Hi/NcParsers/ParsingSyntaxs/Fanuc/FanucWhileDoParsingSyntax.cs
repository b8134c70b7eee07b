using System.Globalization;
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
    /// Parses the loop statements "WHILE [condition] DOm" and "ENDm" into the <see cref="Keyword"/> section of
    /// the parsing object. A WHILE is marked <see cref="Parsing"/> with its condition; an END is marked
    /// <see cref="Iterate"/>. FanucWhileDoSyntax evaluates them and repeats or leaves the loop.
    /// </summary>
    public class FanucWhileDoParsingSyntax : ISituNcSyntax, IMakeXmlSource
    {
        /// <summary>Section key of a loop statement (and the element name of FanucWhileDoSyntax).</summary>
        public const string Keyword = "WhileDo";
        public const string ParsingKey = "Statement";
        /// <summary>Statement value of a WHILE (the loop head).</summary>
        public const string Parsing = "While";
        /// <summary>Statement value of an END (the loop end).</summary>
        public const string Iterate = "End";
        public const string WhileLabelKey = "Label";
        public const string ConditionKey = NcSyntaxNames.Condition;
        public const string ConditionValueKey = NcSyntaxNames.ConditionResult;
        /// <summary>Diagnostic id of the loop syntaxes.</summary>
        public const string ErrorLayer = "FanucWhileDo";
        /// <summary>Call-stack keys that set the nesting depth of a loop frame.</summary>
        public static string MetaFrameKey => CallStackUtil.CallStackKey;
        public static string CallStackKey => CallStackUtil.FramesKey;
        /// <summary>Head symbol of the sequence labels scanned for a loop end.</summary>
        public static string MacroSystemOptionCode => IsoNcSyntaxNames.ProgramNumberHeadIndex;

        static readonly Regex WhileRegex = new(
            @"^\s*WHILE\s*(?<c>" + FanucControlStatementUtil.BracketExpr + @")\s*DO\s*(?<n>\d+)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex EndRegex = new(@"^\s*END\s*(?<n>\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, _, _, _, _) => new FanucWhileDoParsingSyntax());
        }

        public static string XName => nameof(FanucWhileDoParsingSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            if (json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>() is not { } text) return;
            JsonObject frame;
            var m = WhileRegex.Match(text);
            if (m.Success)
                frame = new JsonObject { [ParsingKey] = Parsing, [WhileLabelKey] = Label(m), [ConditionKey] = m.Groups["c"].Value };
            else if ((m = EndRegex.Match(text)).Success)
                frame = new JsonObject { [ParsingKey] = Iterate, [WhileLabelKey] = Label(m) };
            else
                return;
            SoftNcUtil.GetOrCreateNestedObject(json)[Keyword] = frame;
            SoftNcUtil.SetAndTrimUnparsedText(json, null);
        }

        static int Label(Match m) => int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture);
    }
}
