/*
 * Build takes the parsed IF-THEN section out of the piece's nested object and writes it back at
 * the top level with the condition text, its result and the THEN statement. Only a true condition
 * whose statement is a single "#number = expression" assignment leads on: the expression is parsed
 * in the Fanuc dialect and evaluated. The value is then stored in the nested local variables
 * section under the variable name. Each failing step reports a warning or error and stops. The
 * nested Lookup class resolves variables by trying the configured runtime lookups first, then any
 * dependency that is itself a variable lookup.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.ParsingSyntaxs.Fanuc;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    /// <summary>
    /// Executes "IF [condition] THEN #i = expression": when the evaluated condition holds, the
    /// expression is evaluated and assigned to the variable as an assignment of this block (the
    /// variable reading syntaxes then store it). The outcome is recorded under
    /// <see cref="FanucIfThenParsingSyntax.IfThenKey"/>.
    /// </summary>
    public class FanucIfThenSyntax : ISituNcSyntax
    {
        /// <summary>
        /// The statement must be one '#' plus digits, then '=', then the rest. The lazy group and
        /// trailing \s*$ drop trailing blanks, so " #5 = #1+2 " gives v="#5" and e="#1+2". "#a=1"
        /// or "X10" does not match.
        /// </summary>
        static readonly Regex AssignmentRegex = new(@"^\s*(?<v>#\d+)\s*=\s*(?<e>.+?)\s*$", RegexOptions.CultureInvariant);

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, baseDirectory, _, progress, _) => new FanucIfThenSyntax(e, baseDirectory, progress));
        }

        public static string XName => nameof(FanucIfThenSyntax);

        /// <summary>Lookups that resolve the variables of the assigned expression.</summary>
        public List<IRuntimeVariableLookup> RuntimeVariableLookups { get; set; } = [new LocalVariableLookup(), new VolatileVariableLookup()];

        public FanucIfThenSyntax() { }

        /// <summary>
        /// A RuntimeVariableLookups element replaces the default list entirely, and entries that
        /// cannot be loaded are skipped. Without the element the local and volatile lookups are
        /// kept.
        /// </summary>
        public FanucIfThenSyntax(XElement src, string baseDirectory, IProgress<Hi.Common.Messages.IMessage> progress)
        {
            if (src?.Element(nameof(RuntimeVariableLookups)) is XElement lookups)
                RuntimeVariableLookups = XFactory.GenListSkippingUnloadable<IRuntimeVariableLookup>(lookups.Elements(), baseDirectory, progress);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName, new XElement(nameof(RuntimeVariableLookups), RuntimeVariableLookups.Select(l => l?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))));

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var root = SoftNcUtil.GetNestedObject(json);
            // A piece without an IF-THEN section is left untouched.
            if (root?[FanucIfThenParsingSyntax.IfThenKey] is not JsonObject ifThen) return;
            var piece = syntaxPieceNode.Value;
            // The parsed section is removed and empty containers pruned before evaluation, so this
            // happens whatever the outcome.
            root.Remove(FanucIfThenParsingSyntax.IfThenKey);
            SoftNcUtil.PruneEmptyEntries(json);
            var (conditionText, truthy) = FanucConditionReader.ReadCondition(ifThen[NcSyntaxNames.Condition]);
            string statement = ifThen[FanucIfThenParsingSyntax.ThenKey]?.GetValue<string>();
            // The outcome is recorded before branching, so false and unevaluable conditions also
            // leave their condition text, result and statement on the piece.
            json[FanucIfThenParsingSyntax.IfThenKey] = new JsonObject
            {
                [NcSyntaxNames.Condition] = conditionText,
                [NcSyntaxNames.ConditionResult] = truthy,
                [FanucIfThenParsingSyntax.ThenKey] = statement,
            };
            // A null result means the condition could not be evaluated. It is reported as a
            // warning, while a false result returns silently below.
            if (truthy is null)
            {
                ncDiagnosticProgress?.UnsupportedWarningFmt(piece, XName, $"The condition \"{conditionText}\" of IF-THEN cannot be evaluated; \"{statement}\" is not executed.");
                return;
            }
            if (truthy == false) return;

            // A missing statement is matched as an empty string, fails the regex and is reported
            // as not executed.
            var m = AssignmentRegex.Match(statement ?? "");
            if (!m.Success)
            {
                ncDiagnosticProgress?.UnsupportedWarningFmt(piece, XName, $"IF-THEN executes assignments only; \"{statement}\" is not executed.");
                return;
            }
            string rhs = m.Groups["e"].Value;
            // Parse and evaluation failures are reported as errors, unlike the warnings for
            // unevaluable conditions and non-assignment statements.
            if (!NcExpressionDialectUtil.TryParse(NcExpressionDialect.Fanuc, rhs, out var ast, out var error))
            {
                ncDiagnosticProgress?.UnsupportedErrorFmt(piece, XName, $"IF-THEN expression {rhs} cannot be parsed: {error}");
                return;
            }
            var result = new NcExpressionEvaluator().Evaluate(ast, new Lookup(syntaxPieceNode, ncDependencyList, RuntimeVariableLookups));
            if (!result.IsSuccess)
            {
                ncDiagnosticProgress?.UnsupportedErrorFmt(piece, XName, $"IF-THEN expression {rhs} cannot be evaluated: {result.ErrorCode}, {result.ErrorMessage}");
                return;
            }
            // The value is written as round-trip ("R") invariant text, so re-reading it gives the
            // same double; 0.1 is stored as "0.1". FanucLocalVariableReadingSyntax later moves
            // keys #1-#33 from this section into the macro frame.
            SoftNcUtil.GetOrCreateNestedObject(json).CallJsonObjectByPath([XmlNames.LocalVariablesKey])[m.Groups["v"].Value]
                = result.Value.Value.ToString("R", CultureInfo.InvariantCulture);
        }

        private sealed class Lookup(LazyLinkedListNode<SyntaxPiece> node, List<INcDependency> dependencies, IReadOnlyList<IRuntimeVariableLookup> lookups) : IVariableLookup
        {
            public double? Get(string key)
            {
                // The first non-null answer wins, so a configured lookup that knows a key shadows
                // any dependency answering the same key.
                foreach (var lookup in lookups)
                    if (lookup?.Get(key, node, dependencies) is double v)
                        return v;
                foreach (var lookup in dependencies?.OfType<IVariableLookup>() ?? [])
                    if (lookup.Get(key) is double v)
                        return v;
                return null;
            }
        }
    }
}
