/*
 * Yields machine actions for a row only when its part object has the expected kind value and the
 * row carries machine XYZABC coordinates. The row's duration is resolved and checked first, and
 * the check may raise warnings. A feedrate act follows when the rate changed. Last comes a linear
 * contour from the previous coordinates, or a plain step when there are none.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using App.Localization;
using App.Motion;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using DrameLio.Acts;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;
using DrameLio.Xyzabc;
using static System.FormattableString;

namespace DrameLio.CsvParsers;

public class CsvMotionSemantic : INcSemantic, IMakeXmlSource {
	public static void Reg(XFactory? factory = null) {
		factory ??= XFactory.Default;
		factory.Generators.TryAdd(XName, (d, _, _, _, _) => new CsvMotionSemantic());
	}

	public static string XName => StringTable.CachedString2174();
	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

	public string DisplayName => XName;

	public IEnumerable<IAct> Resolve(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> dependencyList, NcDiagnosticProgress? ncDiagnosticProgress) {
		var node = syntaxPieceNode.Value.JsonObject;
		var partObj = node[StringTable.CachedText294()]?.AsObject();
		// Each early exit yields nothing, so such a row also gives no warning and no feedrate.
		if (partObj == null) { yield break; }
		if (partObj[StringTable.CachedText295()]?.GetValue<string>() != StringTable.GetString459()) { yield break; }
		if (ProgramXyzUtil.ReadMcXyzabc(node) is not { } curXyza) { yield break; }
		// curTime is the duration the move act uses. rawSpan and timeValidation feed only the
		// warnings below.
		var curTime = PieceTiming.ResolveDuration(syntaxPieceNode, out var rawSpan, out var timeValidation);
		// The warnings only report; the move is still emitted with curTime.
		if (timeValidation == ToolShape.FormBeta) {
			ncDiagnosticProgress?.ValidationWarningFmt(syntaxPieceNode.Value, StringTable.CachedString2838(), FormattableStringFactory.Create(StringTable.CachedString2839(), rawSpan, PieceTiming.MaxDuration, PieceTiming.MaxDuration));
		} else if (timeValidation == ToolShape.FormGamma) {
			ncDiagnosticProgress?.ValidationWarningFmt(syntaxPieceNode.Value, StringTable.CachedString2840(), FormattableStringFactory.Create(StringTable.CachedString2841(), rawSpan));
		}
		// A zero or negative rate never yields ActFeedrate. A positive rate yields it only when it
		// differs from the last recorded one.
		if (RapidMotionMath.ResolveFeedrateMmds(node, syntaxPieceNode.Value, ncDiagnosticProgress) is var feedrate && feedrate > 0 && PreviousFeedrateIsDifferent(syntaxPieceNode, feedrate)) {
			yield return new ActFeedrate(feedrate);
		}
		// When present, the axis config helps find the previous coordinates, and the kinematics go
		// to the contour act.
		if (ProgramXyzUtil.FindPreviousMcXyzabc(syntaxPieceNode, dependencyList?.OfType<IMachineAxisConfig>().FirstOrDefault()) is { } prevXyza) {
			yield return new ActMcXyzabcLinearContour(new SeqPair<dvec3d_t>(prevXyza, curXyza), curTime, dependencyList?.OfType<IMachineKinematics>().FirstOrDefault());
		} else {
			yield return new ActMcXyzabcStep(curXyza, curTime);
		}
	}

	/// <summary>
	/// Walks backward starting from the previous row. It returns true if there is no previous row,
	/// if the first marked row it meets has the CachedText204 entry, or if no marked row exists.
	/// Otherwise it compares rates exactly: a last rate of 10 against a current 10 returns false.
	/// </summary>
	private static bool PreviousFeedrateIsDifferent(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, double feedrate) {
		var carrier = syntaxPieceNode.Previous;
		if (carrier == null) { return true; }
		foreach (var lastFeedNode in carrier.EnumerateBack()) {
			if (lastFeedNode.Value.JsonObject[StringTable.CachedText204()] != null) {
				return true;
			} else if (lastFeedNode.Value.JsonObject[StringTable.CachedText217()]?.AsObject() != null) {
				return RapidMotionMath.ReadMachineFeedrateMmds(lastFeedNode.Value.JsonObject) != feedrate;
			}
		}
		return true;
	}
}
