/*
 * Detects a program boundary in a syntax piece's unparsed text and records it as an object under
 * ahy.Jw(), with a kind and the matched content. The remaining text is written back through
 * SoftNcUtil.SetAndTrimUnparsedText. Build tries the ahy.Jx() pattern first. Only when that fails,
 * and the node is the first or follows a node already marked this way, does it try the
 * case-insensitive ahy.JY() pattern.
 */
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Fanuc;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using zy;

namespace Hi.NcParsers.ParsingSyntaxs;

/// <summary>
/// 程序边界构文特性。
/// </summary>
public class ProgramBoundarySyntax
	: ISituNcSyntax,
	IMakeXmlSource
{
	static ProgramBoundarySyntax()
	{
		// The factory ignores the XML element and builds a parameterless instance; registration
		// happens when the type's static constructor runs.
		XFactory.Regs.Add(XName, (x, d, f, p, _) => new ProgramBoundarySyntax());
	}

	/// <summary>
	/// 标签名。
	/// </summary>
	public static string XName => ahy.JW();

	/// <summary>
	/// 构造函数。
	/// </summary>
	public ProgramBoundarySyntax()
	{
	}

	/// <summary>
	/// 从 Xml 源构造处理数控代码的构文特性。
	/// </summary>
	/// <param name="src">源。</param>
	public ProgramBoundarySyntax(XElement src)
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

	public string Name => ahy.JW();

	/// <summary>
	/// 构建此构文特性检测到的构文片到构文树。
	/// </summary>
	public void Build(
		LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
		List<INcDependency> ncDependencyList,
		NcDiagnosticProgress ncDiagnosticProgress)
	{
		JsonObject jsonObject = syntaxPieceNode.Value.JsonObject;
		string unParsedText = jsonObject[ahy.BJ()]?.GetValue<string>();
		if (unParsedText == null)
			return;

		if (TryTakeBoundary(ref unParsedText, out string content))
		{
			jsonObject[ahy.Jw()] = new JsonObject()
			{
				[ahy.JC()] = ahy.JX(),
				[ahy.JI()] = content,
			};
			SoftNcUtil.SetAndTrimUnparsedText(jsonObject, unParsedText);
			return;
		}

		if (IsFirstOrAfterBoundary(syntaxPieceNode) && TryTakeHeadBoundary(ref unParsedText, out string content2))
		{
			jsonObject[ahy.Jw()] = new JsonObject()
			{
				[ahy.JC()] = ahy.aG(),
				[ahy.JI()] = content2,
			};
			SoftNcUtil.SetAndTrimUnparsedText(jsonObject, unParsedText);
		}
	}

	private static bool TryTakeBoundary(ref string unparsedText, out string content)
	{
		Match match = Regex.Match(unparsedText, ahy.Jx());
		content = null;
		if (match.Success)
		{
			// string.Replace removes every occurrence of the matched text, not only the matched
			// position. The first character of the match is dropped from content, which is then
			// trimmed.
			unparsedText = unparsedText.Replace(match.Value, ahy.Bk());
			content = match.Value[1..].Trim();
			return true;
		}
		return false;
	}

	private static bool IsFirstOrAfterBoundary(LazyLinkedListNode<SyntaxPiece> currentNode)
	{
		LazyLinkedListNode<SyntaxPiece> prevNode = currentNode.Previous;
		if (prevNode == null)
			return true;
		// A previous node counts as a boundary when it holds an object under ahy.Jw(), which Build
		// sets in both branches. So each line in a run of consecutive boundary lines can take the
		// head pattern.
		return prevNode.Value.JsonObject[ahy.Jw()]?.AsObject() != null;
	}

	private static bool TryTakeHeadBoundary(ref string text, out string content)
	{
		Match m = Regex.Match(text, ahy.JY(), RegexOptions.IgnoreCase);
		content = null;
		if (m.Success)
		{
			text = text.Replace(m.Value, ahy.Bk());
			// Unlike TryTakeBoundary, this keeps surrounding whitespace in the content after
			// dropping the first character.
			content = m.Value[1..];
			return true;
		}
		return false;
	}
}
