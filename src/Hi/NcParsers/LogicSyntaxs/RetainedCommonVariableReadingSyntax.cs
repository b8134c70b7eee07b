/*
 * Moves numeric entries from a syntax piece's nested variable object into the
 * RetainedCommonVariableTable dependency. Build acts only when that object has entries and a table
 * is present. Stored entries are removed from the JSON, and SoftNcUtil.B is then applied to the
 * piece.
 */
using A;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Fanuc;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using zy;
using static Hi.NcParsers.Dependencys.INcDependency;

namespace Hi.NcParsers.LogicSyntaxs;


/// <summary>
/// 固定型变量读取构文特性。
/// </summary>
public class RetainedCommonVariableReadingSyntax
	: ISituNcSyntax,
	IMakeXmlSource
{
	static RetainedCommonVariableReadingSyntax()
	{
		XFactory.Regs.Add(XName, (x, d, f, p, _) => new RetainedCommonVariableReadingSyntax(x));
	}

	/// <summary>
	/// 标签名。
	/// </summary>
	public static string XName => ahy.LJ();

	/// <summary>
	/// 构造函数。
	/// </summary>
	public RetainedCommonVariableReadingSyntax()
	{
	}

	/// <summary>
	/// 从 Xml 源构造处理数控代码的构文特性。
	/// </summary>
	/// <param name="src">源。</param>
	public RetainedCommonVariableReadingSyntax(XElement src)
	{
	}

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

		// Returns early when either level of the nested lookup is missing or is not an object, or
		// when the inner object has no entries.
		if (jsonObject[ahy.BA()]?.AsObject()?[ahy.ja()] is not JsonObject vars || vars.Count == 0)
			return;

		RetainedCommonVariableTable retainTable = ncDependencyList
			.OfType<RetainedCommonVariableTable>()
			.FirstOrDefault();
		if (retainTable == null)
			return;

		// Keys are removed after the loop rather than inside it, because removing from vars while
		// enumerating it would change the object being iterated.
		var consumedKeys = new List<string>();

		foreach (KeyValuePair<string, JsonNode> kvp in vars)
		{
			// An entry is stored only when both n.A calls succeed, with the key check given the
			// bounds 500 and 999; every other entry stays in the JSON unchanged.
			if (n.A(kvp.Key, 500, 999, out int varNum) &&
				n.A(kvp.Value, out double value))
			{
				retainTable.SetVariable(varNum, value);
				consumedKeys.Add(kvp.Key);
			}
		}

		// When nothing was stored, the JSON is left as it was and SoftNcUtil.B is not called.
		if (consumedKeys.Count == 0)
			return;

		foreach (string key in consumedKeys)
			vars.Remove(key);

		SoftNcUtil.B(jsonObject);
	}
}
