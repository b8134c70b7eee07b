/*
 * Answers Fanuc tool height offset variables #2001 to #2200 by finding a ToolOffsetTable among the
 * dependencies and reading the offset for the matching slot. Malformed keys, numbers outside that
 * range and a missing table all give null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.Dependencys.Fanuc;

/// <summary>
/// Fanuc の工具補正変数連動参照を
/// ランタイムで解決する仕組み。
///
/// #2001..#2200 (工具高さ補正量 1〜200) を参照した時のみ、
/// 依存情報群から登録されている
/// ToolOffsetTable のインスタンスを探し、
/// 対応するスロット単体の工具高さ補正量を返す。
/// 依存情報が無い場合や、対象が未登録の場合は null を返す。
/// </summary>
public sealed class FanucToolOffsetVariableLookup
	: IRuntimeVariableLookup,
	  IMakeXmlSource
{
	/// <summary>
	/// 工具高さ補正量の変数番号の最小値。
	/// #2001 が補正番号 1、#2002 が補正番号 2、…、#2200 が補正番号 200。
	/// </summary>
	public const int ToolHeightMin = 2001;

	/// <summary>
	/// 工具高さ補正量の変数番号の最大値。
	/// #2200 が補正番号 200。
	/// </summary>
	public const int ToolHeightMax = 2200;

	public static void Reg(
		XFactory factory = null)
	{
		factory ??= XFactory.Default;
		// TryAdd keeps any generator already registered under this name, so repeated registration
		// changes nothing.
		factory.Generators.TryAdd(
			XName,
			static (
				src,
				_,
				_,
				_,
				_) => new FanucToolOffsetVariableLookup(src));
	}

	public static string XName
		=> FanucToolOffsetVariableLookup_z.name3209;

	public FanucToolOffsetVariableLookup()
	{ }

	public FanucToolOffsetVariableLookup(XElement src)
	{ }

	public XElement MakeXmlSource(
		string baseDirectory,
		string relFile,
		bool exhibitionOnly)
	{
		XElement result = new(XName);
		return result;
	}

	public double? Get(
		string key,
		LazyLinkedListNode<SyntaxPiece> node,
		IReadOnlyList<INcDependency> dependencies)
	{
		if (string.IsNullOrEmpty(key)
			|| key[0] != '#')
		{
			return null;
		}

		ReadOnlySpan<char> span = key.AsSpan(1);
		if (! int.TryParse(
			span,
			NumberStyles.Integer,
			CultureInfo.InvariantCulture,
			out int num))
		{
			return null;
		}

		if (num < ToolHeightMin
			|| num > ToolHeightMax)
		{
			return null;
		}

		// A null dependency list, or one holding no table, gives null here; when several tables
		// are present only the first one is used.
		ToolOffsetTable toolOffsetTable = dependencies?.OfType<ToolOffsetTable>().FirstOrDefault();
		if (toolOffsetTable is null)
		{
			return null;
		}

		// Maps the variable number to a 1-based slot: #2001 gives slot 1 and #2200 gives slot 200.
		int slot = num - (ToolHeightMin - 1);
		// A null from the table is returned as it is.
		double? h = toolOffsetTable.GetToolHeightOffset_mm(slot);
		return h;
	}
}
