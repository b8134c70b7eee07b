/*
 * Answers Fanuc position variable reads during parsing from the JSON state of the block just
 * before the current one. Get strips the leading '#', parses the number and tries the block-end,
 * machine and absolute ranges in turn through TryGetPosition. The class keeps no state, and Reg
 * lets the XML factory rebuild it from its element name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.Dependencys.Fanuc;

/// <summary>
/// Fanuc の位置変数連動参照を
/// ランタイムで解決する仕組み。
///
/// #5001..#5003 (ブロック終了点位置 X/Y/Z)、
/// #5021..#5023 (機械座標系の位置)、
/// #5041..#5043 (工作物座標系の位置) を
/// 参照した時のみ、
/// 直前のノードの JsonObject から
/// 対応する座標値を取り出して返す。
/// </summary>
public sealed class FanucPositionVariableLookup
	: IRuntimeVariableLookup,
	  IMakeXmlSource
{
	/// <summary>
	/// 「ブロック終了点位置 XYZ」の追加位置変数番号の起点。
	/// #5001 が X、#5002 が Y、#5003 が Z。
	/// </summary>
	public const int BlockEndXyzBase = 5001;

	/// <summary>
	/// 「機械座標系 XYZ」の追加位置変数番号の起点。
	/// #5021 が X、#5022 が Y、#5023 が Z。
	/// </summary>
	public const int MachineCoordXyzBase = 5021;

	/// <summary>
	/// 「工作物座標系(絶対)XYZ」の追加位置変数番号の起点。
	/// #5041 が X、#5042 が Y、#5043 が Z。
	/// </summary>
	public const int AbsoluteXyzBase = 5041;

	private const int AxisCount = 3;

	/// <summary>
	/// Indexed by the offset from a range base, so 0, 1 and 2 select the first, second and third
	/// axis key in the previous block's position object.
	/// </summary>
	private static readonly string[] AxisKeys =
		[
		U.Br(),
		U.BS(),
		U.Bs(),
		];

	public static void Reg(
		XFactory factory = null)
	{
		factory ??= XFactory.Default;
		// TryAdd leaves an existing generator under the same name in place, so a second call to
		// Reg changes nothing.
		factory.Generators.TryAdd(
			XName,
			static (
				src,
				_,
				_,
				_,
				_) => new FanucPositionVariableLookup(src));
	}

	public static string XName
		=> FanucPositionVariableLookup_z.name3165;

	public FanucPositionVariableLookup()
	{ }

	public FanucPositionVariableLookup(XElement src)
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
		// For '#5042' the span is '5042', which parses to 5042 with the invariant culture and
		// falls in the absolute range at axis offset 1.
		if (! int.TryParse(
			span,
			NumberStyles.Integer,
			CultureInfo.InvariantCulture,
			out int num))
		{
			return null;
		}

		if(TryGetPosition(num, BlockEndXyzBase, node, U.dH(), out double? result))
		{
			return result;
		}

		if(TryGetPosition(num, MachineCoordXyzBase, node, U.co(), out result))
		{
			return result;
		}

		if(TryGetPosition(num, AbsoluteXyzBase, node, U.dH(), out result))
		{
			return result;
		}

		return null;
	}

	private static bool TryGetPosition(
		int num,
		int Base,
		LazyLinkedListNode<SyntaxPiece> node,
		string Key,
		out double? result)
	{
		int num2 = num - Base;
		// Returns true for any number inside the range even when no value is found, so Get stops
		// at the first matching range and returns null without trying later ones. The first block
		// has no Previous, which also yields null.
		if(num2 >= 0 && num2 < AxisCount)
		{
			result = node.Previous?.Value.JsonObject[Key] is not System.Text.Json.Nodes.JsonObject jsonObject ? null : jsonObject[AxisKeys[num2]]?.GetDouble();

			return true;
		}

		result = null;
		return false;
	}
}
