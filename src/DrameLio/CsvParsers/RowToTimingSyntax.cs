using System.Collections.Generic;
using System.Linq;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using System.Xml.Linq;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Text.Json.Nodes;
using App.Motion;

namespace DrameLio.CsvParsers;

/// <inheritdoc/>
public class RowToTimingSyntax : ISituNcSyntax
{
	#region XFactory登録プロパティ/メソッド

	/// <summary>セクション名</summary>
	public const string SectionName = "CsvTiming";

	/// <summary>所要時間のキー</summary>
	public static string DurationKey => App.Localization.StringTable.CachedText202();

	/// <summary>実時刻のキー</summary>
	public static string ActualTimeKey => App.Localization.StringTable.CachedText205();

	/// <summary>実時刻の日数のキー</summary>
	public const string ActualTimeDayKey = "ActualTimeDay";

	/// <summary>XFactory.GeneratorsにXNameとXGeneratorDelegateを登録します</summary>
	public static void Reg(XFactory? factory = null)
	{
		factory ??= XFactory.Default;
		factory.Generators.TryAdd(XName, (d, _, _, _, _) => new RowToTimingSyntax());
	}

	/// <summary><see cref="C.XNames.CsvTiming"/></summary>
	public static string XName => C.XNames.CsvTiming;

	#endregion

	#region IMakeXmlSource

	/// <inheritdoc/>
	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
	{
		return new XElement(XName);
	}

	#endregion

	#region INcSyntax

	/// <inheritdoc/>
	public string Name => XName;

	/// <inheritdoc/>
	public void Build(
		LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
		List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress
	)
	{
		JsonObject? jo = syntaxPieceNode.Value.JsonObject;
		JsonObject? joArg = JsonHelper.GetNestedObject(jo);
		if (joArg is null) return;

		var cs = ncDependencyList?.OfType<CsvRunnerConfig>().FirstOrDefault() ?? new();

		string? durStr = JsonHelper.GetString(joArg, cs.DurationTag);
		string? atStr = JsonHelper.GetString(joArg, cs.ActualTimeTag);
		joArg.Remove(cs.DurationTag);
		joArg.Remove(cs.ActualTimeTag);
		bool hasDur = !string.IsNullOrEmpty(durStr);
		bool hasAt = !string.IsNullOrEmpty(atStr);
		if (!hasDur && !hasAt) return;

		JsonObject job = new();
		if (hasDur)
			job[DurationKey] = durStr;
		if (hasAt)
		{
			job[ActualTimeKey] = atStr;
			int day = PieceTiming.ComputeDayOffset(syntaxPieceNode, atStr!);
			if (day > 0)
				job[ActualTimeDayKey] = day;
		}
		jo![C.Cr.EScope.DefTime] = job;
	}

	#endregion
}
