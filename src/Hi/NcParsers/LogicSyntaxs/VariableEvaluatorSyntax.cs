/*
 * Evaluates #N expressions held as strings in a syntax piece's variable section, then tries the
 * same on other string values under the object SoftNcUtil.A returns. Build creates one
 * EvaluationLookup per call and runs EvaluateSection before EvaluateOtherVariables, so values the
 * first pass writes into this node's volatile section can be read by later entries and by the
 * second pass. Evaluated #100–499 values go to that volatile section, and #500–999 values go to
 * the RetainedCommonVariableTable; in both cases the entry leaves the variable section.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Fanuc;
using Hi.NcParsers.LogicSyntaxs.Evaluation;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using zy;
using static Hi.Common.JsonUtil;
using static Hi.NcParsers.Dependencys.INcDependency;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>
/// 求值构文特性。对 Vars 段中的 #N 表达式求值：
///   #100-499 — 写入 ExtVars 易失段并从 Vars 移除
///   #500-999 — 写入固定型变量表并从 Vars 移除
/// 随后对结点中剩余的字符串值尝试表达式求值。
/// </summary>
public class VariableEvaluatorSyntax
	: ISituNcSyntax,
	IMakeXmlSource
{
	/// <summary>
	/// 局部段名（#1-33），引用 ExtVars 中 Local 的键。
	/// </summary>
	private const string LocalSectionName = "Local";

	/// <summary>
	/// 局部变量最小编号。
	/// </summary>
	private const int LocalMinNum = 1;

	/// <summary>
	/// 局部变量最大编号。
	/// </summary>
	private const int LocalMaxNum = 33;


	static VariableEvaluatorSyntax()
	{
		XFactory.Regs.Add(XName, (x, d, f, p, _) => new VariableEvaluatorSyntax(x));
	}

	/// <summary>
	/// 标签名。
	/// </summary>
	public static string XName => ahy.LT();

	/// <summary>
	/// 构造函数。
	/// </summary>
	public VariableEvaluatorSyntax() { }

	/// <summary>
	/// 从 Xml 源构造处理数控代码的构文特性。
	/// </summary>
	/// <param name="src">源。</param>
	public VariableEvaluatorSyntax(XElement src) { }

	/// <summary>
	/// EvaluationLookup consults this list only after the node sections and the IVariableLookup
	/// dependencies; a null list is treated as empty.
	/// </summary>
	public List<IRuntimeVariableLookup> RuntimeVariableLookups { get; set; } = [];

	/// <summary>
	/// 生成 Xml 源。
	/// </summary>
	/// <param name="baseDirectory">参考的根目录。</param>
	/// <param name="relFile">相对的文件路径。</param>
	/// <param name="exhibitionOnly">只用于展示。</param>
	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
	{
		return new(XName);
	}

	public string Name => XName;

	/// <summary>
	/// 构建此构文特性检测到的构文片到构文树。
	/// </summary>
	public void Build(
		LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
		List<INcDependency> ncDependencyList,
		NcDiagnosticProgress ncDiagnosticProgress)
	{
		JsonObject jsonObject = syntaxPieceNode.Value.JsonObject;
		Sentence sentence = syntaxPieceNode.Value.Sentence;

		// The lookup starts at the current node, so entries that WriteExtVar adds during this call
		// are visible. For example, if #100 evaluates to 5 and an entry "#100+1" for #101 comes
		// after it, #101 gets 6.
		var lookup = new EvaluationLookup(syntaxPieceNode, ncDependencyList, RuntimeVariableLookups);
		var evaluator = new NcExpressionEvaluator();

		EvaluateSection(jsonObject, lookup, evaluator, ncDependencyList, sentence, ncDiagnosticProgress);
		EvaluateOtherVariables(jsonObject, lookup, evaluator);
		SoftNcUtil.B(jsonObject);
	}

	private static void EvaluateSection(
		JsonObject jsonObject,
		EvaluationLookup lookup,
		NcExpressionEvaluator evaluator,
		List<INcDependency> ncDependencyList,
		Sentence sentence,
		NcDiagnosticProgress ncDiagnosticProgress)
	{
		JsonObject vars = SoftNcUtil.A(jsonObject)?[ahy.ja()] as JsonObject;
		if (vars == null || vars.Count == 0)
			return;

		// Keys are copied to a list first because the loop removes entries from vars as it goes.
		var consumedVarsKeys = vars
			.Select(static kvp => kvp.Key)
			.ToList();

		foreach (string key in consumedVarsKeys)
		{
			// Only string values are treated as expressions; numbers and other nodes are left as
			// they are.
			if (vars[key] is not JsonValue valueNode ||
				!valueNode.TryGetValue<string>(out string expression))
				continue;

			// The key must be '#' followed by an integer: "#150" gives 150, while keys such as "X"
			// or "#A" are skipped.
			if (key.Length == 0 || key[0] != '#' ||
				!int.TryParse(key.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
				continue;

			// A parse failure is reported against the sentence and the entry stays in vars
			// unchanged; when ncDiagnosticProgress is null, no report is made.
			if (!NcExpressionParser.TryParse(expression, out NcExpr expr, out string parserError))
			{
				ncDiagnosticProgress?.UnsupportedError(
					sentence,
					ahy.Bb(),
					$"求值表达式「{key}」：\"{expression?.Trim()}\" — {parserError}",
					null);
				continue;
			}

			EvalResult result = evaluator.Evaluate(expr, lookup);
			if (!result.IsSuccess)
			{
				ncDiagnosticProgress?.UnsupportedError(
					sentence,
					ahy.Bb(),
					$"求值「{key}」：\"{expression?.Trim()}\" — {result.ErrorCode}: {result.ErrorMessage}",
					null);
				continue;
			}

			double value = result.Value.Value;

			// Numbers outside 100–499 go to TryWriteRetainedVariable. An entry it refuses, such as
			// #1, or #600 when there is no table, keeps its original string in vars.
			if (number is >= 100 and <= 499)
			{
				WriteExtVar(jsonObject, key, value);
				vars.Remove(key);
			}
			else if (TryWriteRetainedVariable(ncDependencyList, number, value))
			{
				vars.Remove(key);
			}
		}
	}

	/// <summary>
	/// Returns false, leaving the caller's entry in place, when the dependency list has no
	/// RetainedCommonVariableTable or the number is outside 500–999; only the first table found is
	/// written.
	/// </summary>
	private static bool TryWriteRetainedVariable(
		List<INcDependency> ncDependencyList,
		int number,
		double value)
	{
		RetainedCommonVariableTable retainTable = ncDependencyList.OfType<RetainedCommonVariableTable>().FirstOrDefault();
		if (retainTable == null)
			return false;
		if (number is < 500 or > 999)
			return false;
		retainTable.SetVariable(number, value);
		return true;
	}

	/// <summary>
	/// Creates the two-level container on this node's JSON when it is missing and overwrites any
	/// existing value for the key; this is the same path that EvaluationLookup searches for
	/// #100–499.
	/// </summary>
	private static void WriteExtVar(JsonObject jsonObject, string key, double value)
	{
		JsonObject ext = jsonObject[ahy.LD()] as JsonObject;
		if (ext == null)
		{
			ext = new JsonObject();
			jsonObject[ahy.LD()] = ext;
		}

		JsonObject section = ext[ahy.Ld()] as JsonObject;
		if (section == null)
		{
			section = new JsonObject();
			ext[ahy.Ld()] = section;
		}

		section[key] = value;
	}

	/// <summary>
	/// 对构文结点中剩余的非纯量字符串值进行表达式求值，
	/// 并用同一个 EvaluationLookup（含当前所有作用域的变量）。
	/// </summary>
	private static void EvaluateOtherVariables(
		JsonObject jsonObject,
		EvaluationLookup lookup,
		NcExpressionEvaluator evaluator)
	{
		JsonObject vars = SoftNcUtil.A(jsonObject);
		if (vars == null)
			return;
		EvaluateOtherVariables(vars, lookup, evaluator, true);
	}

	/// <summary>
	/// 递归处理 JsonObject 中所有非纯量字符串值，尝试表达式求值并替换。
	/// </summary>
	private static void EvaluateOtherVariables(
		JsonObject node,
		EvaluationLookup lookup,
		NcExpressionEvaluator evaluator,
		bool excludeVarsSection = true)
	{
		// Results are collected and assigned after the loop, because writing into node while
		// enumerating it would change the object being iterated.
		var validValues = new List<KeyValuePair<string, double>>();

		foreach (KeyValuePair<string, JsonNode> kvp in node)
		{
			// Only the top level skips the variable section that EvaluateSection already handled;
			// the recursion passes false, so nested objects are searched in full.
			if (excludeVarsSection && kvp.Key == ahy.ja())
				continue;

			if (kvp.Value is JsonObject child)
			{
				EvaluateOtherVariables(child, lookup, evaluator, false);
				continue;
			}

			// Arrays and non-string values are skipped; a string that fails to parse or evaluate
			// stays as it is, and no diagnostic is made.
			if (kvp.Value is not JsonValue valueNode ||
				!valueNode.TryGetValue<string>(out string expression))
				continue;
			if (!NcExpressionParser.TryParse(expression, out NcExpr expr, out string error))
				continue;

			EvalResult result = evaluator.Evaluate(expr, lookup);
			if (result.IsSuccess)
				validValues.Add(new(kvp.Key, result.Value.Value));
		}
		foreach (KeyValuePair<string, double> kvp in validValues)
			node[kvp.Key] = kvp.Value;
	}

	/// <summary>
	/// Resolves a "#N" key by trying sources in a fixed order and returning the first non-null
	/// value: the node chain's local section for #1–33, its volatile section for #100–499, each
	/// IVariableLookup dependency in list order, then each runtime lookup. For example, "#150" that
	/// is absent from every volatile section falls through to the dependencies.
	/// </summary>
	private sealed class EvaluationLookup : IVariableLookup
	{
		private readonly LazyLinkedListNode<SyntaxPiece> _currentNode;
		private readonly IReadOnlyList<INcDependency> _ncDependencyList;
		private readonly IVariableLookup[] _lookups;
		private readonly IReadOnlyList<IRuntimeVariableLookup> _runtimeLookups;

		public EvaluationLookup(
			LazyLinkedListNode<SyntaxPiece> currentNode,
			IReadOnlyList<INcDependency> ncDependencyList,
			IReadOnlyList<IRuntimeVariableLookup> runtimeVariableLookups)
		{
			_currentNode = currentNode;
			_ncDependencyList = ncDependencyList;
			_lookups = ncDependencyList
				.OfType<IVariableLookup>()
				.ToArray();
			_runtimeLookups = runtimeVariableLookups
				?? [];
		}

		public double? Get(string key)
		{
			if (string.IsNullOrEmpty(key) || key[0] != '#')
				return null;

			if (!int.TryParse(key.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
				return null;

			if (number is >= LocalMinNum and <= LocalMaxNum)
			{
				double? localValue = GetExtVariable(key, ahy.Na());
				if (localValue != null)
					return localValue;
			}

			if (number is >= 100 and <= 499)
			{
				double? volatileValue = GetExtVariable(key, ahy.Ld());
				if (volatileValue != null)
					return volatileValue;
			}

			foreach (IVariableLookup lookup in _lookups)
			{
				double? value = lookup.Get(key);
				if (value != null)
					return value;
			}

			foreach (IRuntimeVariableLookup lookup in _runtimeLookups)
			{
				double? value = lookup.Get(key, _currentNode, _ncDependencyList);
				if (value != null)
					return value;
			}

			return null;
		}

		/// <summary>
		/// 在 ExtVars/{scope} 链中按 currentNode 向上查找变量值。
		/// 只能看到当前语句之前的节点（含当前节点本身）。
		/// </summary>
		private double? GetExtVariable(string key, string scope)
		{
			// The nearest node holding the key decides, even when its value is null; a null ends
			// the walk, and Get then moves on to the dependency lookups.
			for (LazyLinkedListNode<SyntaxPiece> node = _currentNode; node != null; node = node.Previous)
			{
				JsonObject extVars = node.Value.JsonObject[ahy.LD()]?[scope] as JsonObject;
				if (extVars != null && extVars.ContainsKey(key))
				{
					JsonNode jsonNode = extVars[key];
					return jsonNode == null ? null : JsonUtil.GetDouble(jsonNode);
				}
			}
			return null;
		}
	}
}
