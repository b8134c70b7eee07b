/*
 * Resolves CLSF pieces of type ClMc, ClMcRapid or ClMcArc into cutter-location acts. A rapid-type
 * piece yields only a teleport to its own frame. The other two types take the previous piece's
 * frame as their start, then yield a rate act followed by either a linear act or an arc act, with
 * cutting time computed as length over feedrate. ReadFrame reads the ClXyzo scope into a point and
 * a second vector, and ClArcMcMotionSemantic uses it too. Here coordinates stay as read with no
 * program-zero transform, and a non-positive feedrate only warns while acts are still produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.CutterLocations.ClPath;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;
using DrameLio.Acts;
using App.Motion;
using AMathU = Hi.Geom.MathUtil;

namespace DrameLio.ClsfParsers;

/// <inheritdoc/>
public class ClMotionSemantic : INcSemantic
{
	#region XFactory登録プロパティ/メソッド

	/// <summary><see cref="C.XNames.ClMc"/></summary>
	public static string XName => C.XNames.ClMc;

	/// <summary>XFactory.GeneratorsにXNameとXGeneratorDelegateを登録します</summary>
	public static void Reg(XFactory? factory = null)
	{
		factory ??= XFactory.Default;
		// TryAdd keeps whichever generator was registered first under this XName.
		factory.Generators.TryAdd(XName, (d, _, _, _, _) => new ClMotionSemantic());
	}

	#endregion

	#region IMakeXmlSource

	/// <inheritdoc/>
	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
	{
		return new XElement(XName);
	}

	#endregion

	#region INcSemantic

	/// <inheritdoc/>
	public string DisplayName => XName;

	/// <inheritdoc/>
	public IEnumerable<IAct> Resolve(
		LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
		List<INcDependency>? dependencyList,
		NcDiagnosticProgress? ncDiagnosticProgress
	)
	{
		JsonObject jn = syntaxPieceNode.Value.JsonObject;
		JsonObject? joXsiOrNull = jn[C.Cr.EScope.McCl]?.AsObject();
		string? xiName = joXsiOrNull?[C.Cr.EXsiTypeKey.XsiType]?.GetValue<string>();
		// ClMcArc is accepted here as well; it is the same type ClArcMcMotionSemantic resolves.
		if (xiName != C.Cr.EXsiType.ClMc && xiName != C.Cr.EXsiType.ClMcRapid && xiName != C.Cr.EXsiType.ClMcArc)
			yield break;

		if (ReadFrame(jn) is not { } nowClP)
		{
			ncDiagnosticProgress!.SystemErrorFmt(
				syntaxPieceNode.Value,
				"cl始点/終点が見つかりません",
				$"Type '{xiName}' -> {C.Cr.EScope.ClXyzo} が見つかりません",
				null
			);
			yield break;
		}

		// A rapid-type piece needs neither a previous frame nor a feedrate; it teleports to the
		// current frame and stops.
		if (xiName == C.Cr.EXsiType.ClMcRapid)
		{
			yield return new ActClTeleport(nowClP, null);
			yield break;
		}

		dvec3d_t preClP;
		// The previous piece's frame is the move start, so a piece with no Previous node always
		// reports this error and yields nothing.
		if (ReadFrame(syntaxPieceNode.Previous?.Value.JsonObject) is { } preClXyzo) preClP = preClXyzo;
		else
		{
			ncDiagnosticProgress!.SystemErrorFmt(
				syntaxPieceNode.Value,
				"直前のcl始点/終点が見つかりません",
				$"Type '{xiName}' -> 直前の{C.Cr.EScope.ClXyzo} が見つかりません",
				null
			);
			yield break;
		}

		// joXsiOrNull is non-null here, because the type check above only passes when the McCl
		// scope exists.
		bool isRapid = joXsiOrNull![C.Cr.EMoveTypeKey.IsRapid]?.GetValue<bool>() ?? false;

		double feedrate;
		if (isRapid)
		{
			var config = dependencyList?.OfType<ClsfRunnerConfig>().FirstOrDefault() ?? new ClsfRunnerConfig();
			feedrate = MathUtil.Convert_mmdmin_To_mmds(config.RapidFeedrate_mmdmin);
		}
		else
			feedrate = RapidMotionMath.ResolveFeedrateMmds(jn, (ISentenceCarrier)syntaxPieceNode.Value,
				ncDiagnosticProgress!);
		// A non-positive rate only raises a warning; acts are still produced, and GetCuttingTime
		// turns such a rate into zero time.
		if (feedrate <= 0)
		{
			ncDiagnosticProgress!.ValidationWarningFmt(
				syntaxPieceNode.Value,
				"FeedRateの値がOFFになっています",
				$"Type '{xiName}' -> feedrate が0以下は不許可",
				null
			);
		}
		if (xiName == C.Cr.EXsiType.ClMcArc)
		{
			JsonObject? jo;
			if ((jo = jn[C.Cr.EScope.ClMcArc]?.AsObject()) is null)
			{
				ncDiagnosticProgress!.SystemErrorFmt(
					syntaxPieceNode.Value,
					"円弧情報が見つかりません",
					$"Type '{xiName}' -> {C.Cr.EScope.ClMcArc} が見つかりません",
					null
				);
				yield break;
			}

			// Missing centre components read as 0, the normal defaults to (0, 0, 1) and Direction
			// defaults to 1; all values are used untransformed.
			ClCircleArc clCircleArc = new ClCircleArc(
				new dvec3d_t(
					new vec3d_t(
						jo[C.Cr.EClMcArcKey.CenterX]?.GetValue<double>() ?? 0,
						jo[C.Cr.EClMcArcKey.CenterY]?.GetValue<double>() ?? 0,
						jo[C.Cr.EClMcArcKey.CenterZ]?.GetValue<double>() ?? 0),
					new vec3d_t(
						jo[C.Cr.EClMcArcKey.NormalX]?.GetValue<double>() ?? 0,
						jo[C.Cr.EClMcArcKey.NormalY]?.GetValue<double>() ?? 0,
						jo[C.Cr.EClMcArcKey.NormalZ]?.GetValue<double>() ?? 1)),
				preClP,
				nowClP,
				jo[C.Cr.EClMcArcKey.Direction]?.GetValue<int>() ?? 1);
			yield return CreateRateAct(isRapid, feedrate);
			yield return new ActClArc(clCircleArc, GetCuttingTime(clCircleArc.CurveLength, feedrate));
		}
		else
		{
			// The straight-line distance is used; for example, from (0,0,0) to (3,4,0) gives 5,
			// and a feedrate of 10 then gives 0.5 s.
			var length = (nowClP.Point - preClP.Point).Length;
			yield return CreateRateAct(isRapid, feedrate);
			yield return new ActClLinear(preClP, nowClP, GetCuttingTime(length, feedrate));
		}
	}

	private static IAct CreateRateAct(bool isRapid, double f)
	{
		return isRapid
			? new ActRapid(f)
			: new ActFeedrate(f);
	}
	/// <summary>
	/// Returns zero when either value is non-positive, so a zero feed or a zero-length move never
	/// divides by zero or yields negative time.
	/// </summary>
	private static TimeSpan GetCuttingTime(double length, double feedrate)
	{
		return feedrate > 0d && length > 0d
			? TimeSpan.FromSeconds(length / feedrate)
			: TimeSpan.Zero;
	}

	/// <summary>
	/// Returns null when the object or its ClXyzo scope is missing; missing point components read
	/// as 0, and missing XAxisNormal components as (0, 0, 1).
	/// </summary>
	internal static dvec3d_t? ReadFrame(JsonObject? jo)
	{
		if (jo?[C.Cr.EScope.ClXyzo] is not JsonObject clXyzo) return null;
		var x = (clXyzo[C.Cr.EClXyzoKey.XAxisPoint]?.GetValue<double>()) ?? 0d;
		var y = (clXyzo[C.Cr.EClXyzoKey.YAxisPoint]?.GetValue<double>())?? 0d;
		var z = (clXyzo[C.Cr.EClXyzoKey.ZAxisPoint]?.GetValue<double>()) ?? 0d;
		var tx = (clXyzo[C.Cr.EClXyzoKey.XAxisNormalX]?.GetValue<double>()) ?? 0d;
		var ty = (clXyzo[C.Cr.EClXyzoKey.XAxisNormalY]?.GetValue<double>()) ?? 0d;
		var tz = (clXyzo[C.Cr.EClXyzoKey.XAxisNormalZ]?.GetValue<double>()) ?? 1d;
		return new dvec3d_t(new vec3d_t(x, y, z), new vec3d_t(tx, ty, tz));
	}

	#endregion
}
