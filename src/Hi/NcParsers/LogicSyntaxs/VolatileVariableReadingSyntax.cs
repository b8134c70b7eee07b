using A;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using zy;
using static Hi.NcParsers.Dependencys.INcDependency;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>
/// 易失型变量读取构文特性。
/// 继承前一结点 ExtVars 中的易失段，
/// 并把本结点 Vars 段中 #100-499 的数值移入 ExtVars 易失段。
/// </summary>
public class VolatileVariableReadingSyntax
	: ISituNcSyntax,
	IMakeXmlSource
{
	/// <summary>
	/// 构造函数。
	/// </summary>
	public VolatileVariableReadingSyntax() {}

	/// <summary>
	/// 从 Xml 源构造处理数控代码的构文特性。
	/// </summary>
	/// <param name="src">源。</param>
	public VolatileVariableReadingSyntax(XElement src) { }

	/// <summary>
	/// Vars section name in the syntax node JSON.
	/// </summary>
	public const string VarsSection = "Vars";

	/// <summary>
	/// Volatile key in scope-grouped jsonObject[ExtVars].
	/// </summary>
	public const string VolatileKey = "Volatile";

	/// <summary>
	/// Minimum volatile variable number (100).
	/// </summary>
	public const int VolatileMin = 100;

	/// <summary>
	/// Maximum volatile variable number (499).
	/// </summary>
	public const int VolatileMax = 499;


	static VolatileVariableReadingSyntax()
	{
		XFactory.Regs.Add(XName, (x, d, f, p, _) => new VolatileVariableReadingSyntax(x));
	}

	/// <summary>
	/// 标签名。
	/// </summary>
	public static string XName => ahy.Lv();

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

		// Start with a copy of the previous node's volatile section
		var newVolatiles = new JsonObject();
		JsonObject prevExtVars = syntaxPieceNode.Previous?.Value.JsonObject[ahy.LD()] as JsonObject;
		if (prevExtVars?[ahy.Ld()] is JsonObject prevVolatile)
		{
			foreach (KeyValuePair<string, JsonNode> kvp in prevVolatile)
				newVolatiles[kvp.Key] = kvp.Value?.DeepClone();
		}

		// Collect volatile variables from this node's Vars (#100-499)
		JsonObject thisVars = jsonObject[ahy.BA()]?.AsObject()?[ahy.ja()] as JsonObject;
		var consumedKeys = new List<string>();

		if (thisVars != null)
		{
			foreach(KeyValuePair<string, JsonNode> kvp in thisVars)
			{
				if (n.A(kvp.Key, VolatileMin, VolatileMax, out int varNum) &&
				    n.A(kvp.Value, out double value))
				{
					newVolatiles[kvp.Key] = value;
					consumedKeys.Add(kvp.Key);
				}
			}

			foreach (string key in consumedKeys)
				thisVars.Remove(key);
		}

		// Write accumulated volatiles to ExtVars; variables already present
		// in this node's volatile section are kept as they are
		if (newVolatiles.Count > 0)
		{
			JsonObject ext = jsonObject[ahy.LD()] as JsonObject;
			if (ext == null)
			{
				ext = new JsonObject();
				jsonObject[ahy.LD()] = ext;
			}
			if (ext[ahy.Ld()] is JsonObject existingVolatile)
			{
				foreach (KeyValuePair<string, JsonNode> kvp in newVolatiles)
				{
					if (!existingVolatile.ContainsKey(kvp.Key))
						existingVolatile[kvp.Key] = kvp.Value?.DeepClone();
				}
			}
			else
				ext[ahy.Ld()] = newVolatiles;
		}

		if (consumedKeys.Count > 0)
			SoftNcUtil.B(jsonObject);
	}
}
