/*
 * Evaluates NC expressions stored as strings in a syntax piece's JSON and replaces them with
 * numbers, recording each original expression text under ProgramOptimResult at the matching path.
 * Build first resolves LocalVariables entries in declaration order, putting each result into a
 * shared dictionary so later entries and all other fields can reference it. It then walks every
 * other leaf of the nested object recursively. Variable references resolve through a private
 * composite lookup that tries resolved locals, then configured runtime lookups, then dependencies.
 * The lookup list and expression dialect are read from XML and written back by MakeXmlSource.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.EvaluationSyntaxs.Fanuc;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.EvaluationSyntaxs
{
    public class VariableEvaluatorSyntax : ISituNcSyntax
    {
        public const string FormulaKey = "Formula";

        public static string XName => XmlNames.VariableEvaluatorSyntax;

        /// <summary>
        /// 当前评估器可查询的运行时变量查找器列表。
        /// </summary>
        public List<IRuntimeVariableLookup> RuntimeVariableLookups { get; set; } = new List<IRuntimeVariableLookup>();

        /// <summary>
        /// 表达式方言，默认为 Fanuc。
        /// </summary>
        public NcExpressionDialect Dialect { get; set; } = NcExpressionDialect.Fanuc;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var jo = syntaxPieceNode.Value.JsonObject;
            var sp = syntaxPieceNode.Value;

            // vars is shared by reference with the composite lookup, so every local stored during
            // BuildLocalVariables is immediately visible to later local expressions and to the
            // volatile pass.
            var vars = new Dictionary<string, double>();
            var vlookup = new CompositeVariableLookup(syntaxPieceNode, ncDependencyList, RuntimeVariableLookups, vars, Dialect);
            var eval = new NcExpressionEvaluator();

            // Locals must be resolved before the other fields; otherwise a field referencing a
            // local would fall through to the runtime and dependency lookups or fail.
            BuildLocalVariables(jo, vlookup, eval, vars, sp, ncDiagnosticProgress, Dialect);
            BuildVolatileVariables(jo, vlookup, eval, Dialect);

            // Runs after both passes, which may rewrite values and add ProgramOptimResult
            // branches.
            SoftNcUtil.PruneEmptyEntries(jo);
        }

        /// <summary>
        /// 解析工件程序中的局部变量并写回 LocalVariables。
        /// </summary>
        private static void BuildLocalVariables(
            JsonObject jo,
            CompositeVariableLookup lookup,
            NcExpressionEvaluator evaluator,
            Dictionary<string, double> vars,
            ISentenceCarrier carrier,
            NcDiagnosticProgress ncDiagnosticProgress,
            NcExpressionDialect dialect)
        {
            // A missing or empty LocalVariables object leaves both the JSON and vars unchanged.
            var inputVars = SoftNcUtil.GetNestedObject(jo)?[XmlNames.LocalVariablesKey] as JsonObject;
            if (inputVars == null || inputVars.Count == 0)
            {
                return;
            }

            // Keys are copied first because the loop assigns inputVars[key], and changing a
            // JsonObject while enumerating it would throw.
            var keys = inputVars.Select(x => x.Key).ToList();
            foreach (var key in keys)
            {
                var val = inputVars[key] as JsonValue;
                // Non-string values and empty strings are skipped and never enter vars, so
                // expressions referencing them resolve through the other lookups.
                if (val == null || !val.TryGetValue<string>(out var expr) || string.IsNullOrEmpty(expr))
                {
                    continue;
                }

                // A plain numeric literal such as "2.5" is stored in vars as 2.5, but its JSON
                // string is kept and nothing is written to ProgramOptimResult.
                if (double.TryParse(expr.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var literal))
                {
                    vars[key] = literal;
                    continue;
                }

                if (!NcExpressionDialectUtil.TryParse(dialect, expr, out var ast, out var error))
                {
                    ncDiagnosticProgress?.UnsupportedErrorFmt(carrier, XmlNames.VariableEvaluatorExpressionParseErrorMessage, $"局部变量 {key} 的表达式 {expr.Trim()} 解析失败：{error}");
                    continue;
                }

                // 当前表达式引用了后续才声明的局部变量时给出警告，提示可能出现未定义。
                var forwardRefs = CollectForwardLocalRefs(expr, key, inputVars, dialect);
                // The warning does not stop evaluation; a forward name is not yet in vars, so it
                // falls through to the runtime and dependency lookups.
                if (forwardRefs.Count > 0)
                {
                    ncDiagnosticProgress?.UnsupportedWarningFmt(carrier, XmlNames.VariableEvaluatorLocalVariableForwardReferenceWarningMessage, $"局部变量 {key} 的表达式 {expr.Trim()} 引用了后续声明的变量：{string.Join(", ", forwardRefs)}，解析时可能未定义。");
                }

                var r = evaluator.Evaluate(ast, lookup);
                if (!r.IsSuccess)
                {
                    // On failure the key keeps its expression string and stays out of vars, so
                    // later references to it also fall through.
                    ncDiagnosticProgress?.UnsupportedErrorFmt(carrier, XmlNames.VariableEvaluatorExpressionParseErrorMessage, $"局部变量 {key} 的表达式 {expr.Trim()} 计算失败：{r.ErrorCode}，{r.ErrorMessage}");
                    continue;
                }

                double value = r.Value.Value;
                // 将求值结果写回 JSON。
                inputVars[key] = value.ToString(XmlNames.VariableEvaluatorLocalVariableNumberFormat, CultureInfo.InvariantCulture);
                vars[key] = value;
                // The original text goes to ProgramOptimResult.LocalVariables on the piece's top
                // JSON object, so it survives after LocalVariables now holds the formatted number.
                SetLocalVariableValue(jo, new[] { XmlNames.LocalVariablesKey }, key, expr);
            }
        }

        /// <summary>
        /// 收集局部变量表达式中引用的后续局部变量名。
        /// </summary>
        private static List<string> CollectForwardLocalRefs(string expr, string currentKey, JsonObject inputVars, NcExpressionDialect dialect)
        {
            var forwardRefs = new List<string>();
            // Despite its name, declared holds names already seen in the expression, used only to
            // de-duplicate matches.
            var declared = new HashSet<string>();
            var afterCurrent = false;
            var forwardSet = new HashSet<string>();

            // Every key after currentKey in the object's order counts as forward; if currentKey is
            // absent or last, the set stays empty and the method returns early.
            foreach (var kv in inputVars)
            {
                if (afterCurrent)
                {
                    forwardSet.Add(kv.Key);
                    continue;
                }

                if (kv.Key == currentKey)
                {
                    afterCurrent = true;
                    continue;
                }
            }

            if (forwardSet.Count == 0)
            {
                return forwardRefs;
            }

            // Each regex match counts as a reference and a repeated name is reported once.
            // Example: keys A, B, C in that order, current B, an expression using C twice and A
            // gives [C].
            var refMatches = NcExpressionDialectUtil.VariableRefRegex(dialect).Matches(expr);
            foreach (Match m in refMatches)
            {
                string refKey = m.Value;
                if (declared.Add(refKey) && forwardSet.Contains(refKey))
                {
                    forwardRefs.Add(refKey);
                }
            }
            return forwardRefs;
        }

        /// <summary>
        /// 解析 LocalVariables 以外各节点中的可执行表达式，并将值写回 JSON。
        /// </summary>
        private static void BuildVolatileVariables(JsonObject jo, CompositeVariableLookup lookup, NcExpressionEvaluator evaluator, NcExpressionDialect dialect)
        {
            var root = SoftNcUtil.GetNestedObject(jo);
            // A null nested object means there is nothing to evaluate.
            if (root == null)
            {
                return;
            }

            // path starts empty and wholeRoot is true only here, so only the top-level
            // LocalVariables, already handled, is skipped; deeper keys with that name are
            // evaluated.
            BuildVolatileSection(root, jo, new List<string>(), lookup, evaluator, dialect, wholeRoot: true);
        }

        /// <summary>
        /// 递归解析所有 JSON 叶子中的可执行表达式；顶层的 LocalVariables 跳过。
        /// </summary>
        private static void BuildVolatileSection(JsonObject obj, JsonObject root, List<string> path, CompositeVariableLookup lookup, NcExpressionEvaluator evaluator, NcExpressionDialect dialect, bool wholeRoot)
        {
            // Results are buffered because obj cannot be modified while its entries are being
            // enumerated.
            var pending = new List<(string key, double value, string expr)>();

            foreach (var kv in obj)
            {
                if (wholeRoot && kv.Key == XmlNames.LocalVariablesKey)
                {
                    continue;
                }

                if (kv.Value is JsonObject inner)
                {
                    // path mirrors the key chain from the nested root to inner so
                    // SetLocalVariableValue writes to the matching place; popping afterwards
                    // restores it for the following siblings.
                    path.Add(kv.Key);
                    BuildVolatileSection(inner, root, path, lookup, evaluator, dialect, wholeRoot: false);
                    path.RemoveAt(path.Count - 1);
                    continue;
                }

                // Only string leaves can hold expressions; numbers, booleans, arrays and nulls are
                // left as they are.
                if (kv.Value is not JsonValue jv || !jv.TryGetValue<string>(out var expr))
                {
                    continue;
                }

                // Heidenhain 参数可能已经是普通数字，例如 "Q 320 = 25"，无需重新评估。
                if (dialect == NcExpressionDialect.Heidenhain
                 && double.TryParse(expr.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    continue;
                }

                // 不是表达式的字符串字段跳过解析，以避免噪声诊断。
                if (!NcExpressionDialectUtil.TryParse(dialect, expr, out var ast, out _))
                {
                    continue;
                }

                var r = evaluator.Evaluate(ast, lookup);
                if (!r.IsSuccess)
                {
                    // Unlike the local pass, evaluation failures here raise no diagnostic, and the
                    // string stays unchanged.
                    continue;
                }

                pending.Add((kv.Key, r.Value.Value, expr));
            }

            // Each evaluated field becomes a JSON number while its text is copied under
            // ProgramOptimResult at the same path; a field X inside section S is recorded at
            // ProgramOptimResult.S.X.
            foreach (var item in pending)
            {
                obj[item.key] = item.value;
                SetLocalVariableValue(root, path, item.key, item.expr);
            }
        }

        /// <summary>
        /// 将表达式原文按路径写回 ProgramOptimResult。
        /// </summary>
        private static void SetLocalVariableValue(JsonObject root, IEnumerable<string> path, string key, string expr)
        {
            // A missing ProgramOptimResult or intermediate object is created; a non-object value
            // already at one of those keys is replaced by a new object.
            JsonObject cur = (root[XmlNames.ProgramOptimResultKey] as JsonObject);
            if (cur == null)
            {
                cur = new JsonObject();
                root[XmlNames.ProgramOptimResultKey] = cur;
            }

            foreach (var p in path)
            {
                JsonObject next = cur[p] as JsonObject;
                if (next == null)
                {
                    next = new JsonObject();
                    cur[p] = next;
                }
                cur = next;
            }
            // An existing entry with the same key is overwritten.
            cur[key] = expr;
        }


        #region 静态函数
        /// <summary>
        /// 由 XFactory 调用
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            // TryAdd keeps any generator already registered under XName.
            factory.Generators.TryAdd(XName, (xele, filePath, baseDirectory, progress, dependencys) => new VariableEvaluatorSyntax(xele));
        }
        #endregion

        #region 构造函数

        public VariableEvaluatorSyntax()
        {

        }

        public VariableEvaluatorSyntax(XElement src)
        {
            // 未配置查找器且未指定方言时，使用默认的局部、volatile 与 Fanuc 位置变量查找器。
            var runtimeLookupElement = src.Element(XmlNames.RuntimeVariableLookupsKey);
            // Three cases: an explicit lookup element is generated child by child with null
            // results dropped; no lookup element and no dialect element gives the three default
            // lookups; no lookup element but a dialect element leaves the empty list from the
            // property initializer.
            if (runtimeLookupElement != null)
            {
                RuntimeVariableLookups = runtimeLookupElement.Elements()
                    .Select(x => XFactory.Gen<IRuntimeVariableLookup>(x, null, null, true, null))
                    .Where(x => x != null)
                    .ToList();
            }
            else if (src.Element(XmlNames.RuntimeVariableLookupsKey + ".Dialect") == null)
            {
                RuntimeVariableLookups = new List<IRuntimeVariableLookup>
                {
                    new LocalVariableLookup(),
                    new VolatileVariableLookup(),
                    new FanucPositionVariableLookup()
                };
            }
            // A missing or unparsable dialect element falls back to Fanuc.
            Dialect = Enum.TryParse<NcExpressionDialect>(src.Element(XmlNames.RuntimeVariableLookupsKey + ".Dialect")?.Value, out var d) ? d : NcExpressionDialect.Fanuc;
        }

        #endregion

        #region ISyntax

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // The lookup element is always written, so reloading this output takes the
            // explicit-list branch of the constructor, and an empty list reloads as empty rather
            // than as the defaults.
            return new XElement(XName,
                new XElement(XmlNames.RuntimeVariableLookupsKey, RuntimeVariableLookups?.Select(x => x?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))),
                new XElement(XmlNames.RuntimeVariableLookupsKey + ".Dialect", Dialect.ToString()));
        }

        public string Name
        {
            get
            {
                return XName;
            }
        }

        #endregion

        #region 内嵌类

        /// <summary>
        /// NcExpressionEvaluator 使用的运行时查找器。
        /// 查询顺序固定：已有局部变量缓存 → RuntimeVariableLookups → 依赖项中的变量查找器。
        /// </summary>
        private sealed class CompositeVariableLookup : IVariableLookup
        {
            /// <summary>
            /// Dependencies implementing IVariableLookup are captured once here in list order; null
            /// runtime lookups or locals become empty collections.
            /// </summary>
            public CompositeVariableLookup(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, IReadOnlyList<INcDependency> ncDependencyList, IReadOnlyList<IRuntimeVariableLookup> runtimeLookups, IReadOnlyDictionary<string, double> locals, NcExpressionDialect dialect)
            {
                _syntaxPieceNode = syntaxPieceNode;
                _ncDependencyList = ncDependencyList;
                _dependentIVariables = ncDependencyList.OfType<IVariableLookup>().ToArray();
                _runtimeLookups = runtimeLookups ?? Array.Empty<IRuntimeVariableLookup>();
                _locals = locals ?? new Dictionary<string, double>();
                _dialect = dialect;
            }

            private readonly LazyLinkedListNode<SyntaxPiece> _syntaxPieceNode;
            private readonly IReadOnlyList<INcDependency> _ncDependencyList;
            private readonly IVariableLookup[] _dependentIVariables;
            private readonly IReadOnlyList<IRuntimeVariableLookup> _runtimeLookups;
            private readonly IReadOnlyDictionary<string, double> _locals;
            private readonly NcExpressionDialect _dialect;

            public double? Get(string key)
            {
                // 只拦截当前方言认可的变量键。
                if (!NcExpressionDialectUtil.IsVariableKey(_dialect, key))
                {
                    // Keys the dialect does not treat as variables yield null without consulting
                    // any lookup.
                    return null;
                }

                // _locals is the live dictionary filled by BuildLocalVariables, so resolved locals
                // shadow every runtime and dependency value.
                if (_locals.TryGetValue(key, out var local))
                {
                    return local;
                }

                // The first non-null result wins, so the order of RuntimeVariableLookups decides
                // precedence before any dependency is asked.
                foreach (var lookup in _runtimeLookups)
                {
                    var v = lookup.Get(key, _syntaxPieceNode, _ncDependencyList);
                    if (v != null)
                    {
                        return v;
                    }
                }

                foreach (var lookup in _dependentIVariables)
                {
                    var v = lookup.Get(key);
                    if (v != null)
                    {
                        return v;
                    }
                }

                return null;
            }
        }


        #endregion
    }
}
