/*
 * Turns a CLSF piece of the MC-arc type into two acts: a feed or rapid rate, then an arc contour
 * that pairs the cutter-location arc with the previous and current machine XYZABC positions.
 * Resolve checks the xsi type under the McCl scope. It then reads the current MC position, the
 * current and previous CL frames through ClMotionSemantic.ReadFrame, the arc block, the kinematics
 * dependency and the previous MC position, and stops without acts when one is missing. The arc
 * centre, the arc normal and both CL frames are moved by the program-zero-to-Pn matrix before the
 * arc is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.CutterLocations.ClPath;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;
using DrameLio.Acts;
using DrameLio.Xyzabc;
using App.Motion;
using AMathU = Hi.Geom.MathUtil;

namespace DrameLio.ClsfParsers;

/// <inheritdoc/>
public class ClArcMcMotionSemantic : INcSemantic
{
	#region XFactory登録プロパティ/メソッド

	/// <summary><see cref="C.XNames.ClMcArc"/></summary>
	public static string XName => C.XNames.ClMcArc;

	/// <summary>XFactory.GeneratorsにXNameとXGeneratorDelegateを登録します</summary>
	public static void Reg(XFactory? factory = null)
	{
		factory ??= XFactory.Default;
		// TryAdd leaves an existing generator under the same XName in place, so a second Reg call
		// keeps the first registration.
		factory.Generators.TryAdd(XName, (d, _, _, _, _) => new ClArcMcMotionSemantic());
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
		JsonObject jo = syntaxPieceNode.Value.JsonObject;
		JsonObject? d = jo[C.Cr.EScope.McCl]?.AsObject();
		// A piece with no McCl scope or any other xsi type yields nothing here.
		if (d?[C.Cr.EXsiTypeKey.XsiType]?.GetValue<string>() != C.Cr.EXsiType.ClMcArc) yield break;

		//MC頂点取得
		if (
			ProgramXyzUtil.ReadMcXyzabc(jo) is not { } nowMcXyzabc
		) yield break;

		//cl始点パス取得
		dvec3d_t clP;
		dvec3d_t preClP;
		// Both frames must exist: the previous piece's frame becomes the arc start and this
		// piece's frame its end.
		if (
			ClMotionSemantic.ReadFrame(jo) is { } clXyzo
			&&
			ClMotionSemantic.ReadFrame(syntaxPieceNode.Previous?.Value.JsonObject) is { } preClXyzo
		)
		{
			clP = clXyzo;
			preClP = preClXyzo;
		}
		else
		{
			ncDiagnosticProgress!.SystemError(
				syntaxPieceNode.Value,
				"cl始点/終点が見つかりません",
				$"Type '{C.Cr.EXsiType.ClMcArc}' -> Cl始点/終点が見つかりません",
				null
			);
			yield break;
		}

		//cl法線(法線への対応弯曲円)
		if (jo[C.Cr.EScope.ClMcArc] is not JsonObject clMcArc)
		{
			ncDiagnosticProgress!.SystemErrorFmt(
				syntaxPieceNode.Value,
				"円弧情報が見つかりません",
				$"Type '{C.Cr.EXsiType.ClMcArc}' -> {C.Cr.EScope.ClMcArc} が見つかりません",
				null
			);
			yield break;
		}

		//kinematics
		var kinematicsDep = dependencyList?.OfType<NcKinematicsDependency>().FirstOrDefault();
		IMachineKinematics? kinematics = kinematicsDep?.KinematicsOrNull;
		// A missing kinematics dependency ends resolution with no acts and no diagnostic.
		if (kinematics is null) yield break;

		//前回のMC頂点取得
		IMachineAxisConfig? mac = dependencyList?.OfType<IMachineAxisConfig>().FirstOrDefault();
		// The axis config may be null when no such dependency is given; it is passed on as is to
		// the search for the previous MC position.
		if (
			ProgramXyzUtil.FindPreviousMcXyzabc(syntaxPieceNode, mac) is not { } preMcXyzabc
		)
		{
			//直前のMC頂点が見つからないとどうしようもない
			ncDiagnosticProgress!.SystemError(
				syntaxPieceNode.Value,
				"直前のマシン頂点(MC XYZ)が見つからないため処理を継続できません。",
				"直前のマシン頂点(MC XYZ) Not Found",
				null
			);
			yield break;
		}

		double feedrate;
		// A missing IsRapid flag is treated as a feed move.
		var isRapid = d[C.Cr.EMoveTypeKey.IsRapid]?.GetValue<bool>() ?? false;
		if (isRapid)
		{
			// A default ClsfRunnerConfig supplies the rapid rate when none is in the dependency
			// list; converting mm/min to mm/s makes length divided by feedrate come out in
			// seconds.
			var config = dependencyList?.OfType<ClsfRunnerConfig>().FirstOrDefault() ?? new ClsfRunnerConfig();
			feedrate = MathUtil.Convert_mmdmin_To_mmds(config.RapidFeedrate_mmdmin);
		}
		else
		{
			feedrate = RapidMotionMath.ResolveFeedrateMmds(jo, (ISentenceCarrier)syntaxPieceNode.Value, ncDiagnosticProgress!);
		}
		// A zero or negative rate, such as an unresolved feed, yields no acts, so the cutting-time
		// division below never sees a zero divisor.
		if (feedrate <= 0)
		{
			RapidMotionMath.WarnIfUnresolved(syntaxPieceNode, C.Cr.EXsiType.ClMcArc, dependencyList, ncDiagnosticProgress!);
			yield break;
		}

		// Without a program-zero transform the identity matrix leaves every coordinate as read.
		var toPn = kinematicsDep!.ProgramZeroToPnOrNull ?? mat4d_t.Idt;

		var c = new vec3d_t(
				clMcArc[C.Cr.EClMcArcKey.CenterX]?.GetValue<double>() ?? 0d,
				clMcArc[C.Cr.EClMcArcKey.CenterY]?.GetValue<double>() ?? 0d,
				clMcArc[C.Cr.EClMcArcKey.CenterZ]?.GetValue<double>() ?? 0d);
		// Missing normal components default to (0, 0, 1); the normal is a direction, so it is
		// transformed without translation, while the centre takes the full matrix.
		var n = new vec3d_t(
				clMcArc[C.Cr.EClMcArcKey.NormalX]?.GetValue<double>() ?? 0d,
				clMcArc[C.Cr.EClMcArcKey.NormalY]?.GetValue<double>() ?? 0d,
				clMcArc[C.Cr.EClMcArcKey.NormalZ]?.GetValue<double>() ?? 1d)
			.GetMulWithoutTrans(toPn);
		var arcLocus = new dvec3d_t(c * toPn, n);

		// A missing Direction value defaults to 1.
		ClCircleArc clCircleArc = new ClCircleArc(
			arcLocus,
			ToPn(preClP, toPn),
			ToPn(clP, toPn),
			clMcArc[C.Cr.EClMcArcKey.Direction]?.GetValue<int>() ?? 1
		);

		{
			// The machining time stored in the DefTime scope is passed through unchanged, or 0
			// when absent.
			double clMachiningTime = jo[C.Cr.EScope.DefTime]?[C.Cr.EDefTimeKey.MachiningTime]?.GetValue<double>() ?? 0d;
			// The cutting time is the arc length over the feedrate; for example, a 30 mm arc at 10
			// mm/s gives 3 s.
			TimeSpan cuttingTime = TimeSpan.FromSeconds(clCircleArc.CurveLength / feedrate);
			yield return isRapid
				? new ActRapid(feedrate)
				: new ActFeedrate(feedrate);
			yield return new ActClArcMcXyzabcContour(clCircleArc, new SeqPair<dvec3d_t>(preMcXyzabc, nowMcXyzabc), clMachiningTime, cuttingTime, kinematics);
		}
	}

	/// <summary>
	/// The point takes the full matrix, while the normal is rotated without translation and
	/// renormalized so that a scaling matrix cannot change its length.
	/// </summary>
	private static dvec3d_t ToPn(dvec3d_t d, mat4d_t mat)
	{
		var n = d.Normal.GetMulWithoutTrans(mat);
		n = n.GetNormalized();
		return new dvec3d_t(d.Point * mat, n);
	}

	#endregion
}
