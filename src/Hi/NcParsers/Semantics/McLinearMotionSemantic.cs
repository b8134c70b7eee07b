/*
 * Converts one parsed linear-motion piece into a sequence of machining acts. The public Resolve
 * filters the piece's JSON, reads the target machine position, decides whether the tool
 * orientation changes, and dispatches to a three-axis or a five-axis overload. Both overloads take
 * the start point from the previous piece or from the home configuration, compute distance and
 * duration, then yield a rapid-speed or feedrate act followed by a linear contour act. A
 * zero-length move yields at most a feedrate change, and a missing feedrate stops output after a
 * warning.
 */
using App.Localization;
using App.Motion;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Syntaxs;
using DrameLio.Acts;
using Hi.Common.Messages;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using DrameLio.Xyzabc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.Semantics;

public class McLinearMotionSemantic : INcSemantic, IMakeXmlSource
{
	/// <summary>
	/// Uses the default factory when none is passed; TryAdd leaves any generator already registered
	/// under the same name in place.
	/// </summary>
	public static void Reg(XFactory factory = null)
	{
		if (factory == null)
			factory = XFactory.Default;
		factory.Generators.TryAdd(XName, (elem, baseDir, relFile, msgHandler, parms) => new McLinearMotionSemantic());
	}
	public static string XName => StringTable.CachedString2252();
	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
	{
		return new XElement(XName);
	}
	public string DisplayName => XName;

	public IEnumerable<IAct> Resolve(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> dependencyList, NcDiagnosticProgress ncDiagnosticProgress)
	{
		var jsonObject = syntaxPieceNode.Value.JsonObject;
		// Nothing is yielded unless the piece has an action object whose type string matches, and
		// the last checked key is absent from the piece.
		if (jsonObject[StringTable.CachedText294()]?.AsObject() is not { } actionJson ||
			actionJson[StringTable.CachedText295()]?.GetValue<string>() != StringTable.GetString459() ||
			jsonObject[StringTable.GetString461()] is { })
			yield break;

		// A true flag selects the rapid path; a false or missing flag selects the feed path.
		var moveType = actionJson[StringTable.GetString454()]?.GetValue<bool>() is true;

		var mcXyza = ProgramXyzUtil.ReadMcXyzabc(jsonObject);

		dvec3d_t mcXyz;
		// Without a readable machine position the piece produces no acts.
		if (mcXyza is { } mcXyza_)
		{
			mcXyz = mcXyza_;
		}
		else
		{
			yield break;
		}

		var machineAxisConfig = dependencyList.OfType<IMachineAxisConfig>().FirstOrDefault();
		var loaded = actionJson[StringTable.CachedString2903()]?.GetValue<bool>() is true;

		// Orientation counts only when at least one normal component is a number; an all-NaN
		// normal means a position-only move.
		bool requireOrientationMove = !double.IsNaN(mcXyz.Normal.X) || !double.IsNaN(mcXyz.Normal.Y) || !double.IsNaN(mcXyz.Normal.Z);
		dvec3d_t? prevMcXyza = null;
		bool orientationMove;
		// When the loaded flag is true the orientation move is forced without comparison;
		// otherwise the previous five-axis position is looked up and compared against the new
		// normal.
		if (!requireOrientationMove)
			orientationMove = false;
		else if (loaded)
			orientationMove = true;
		else
		{
			prevMcXyza = ProgramXyzUtil.FindPreviousMcXyzabc(syntaxPieceNode, machineAxisConfig);
			orientationMove = RapidMotionMath.NormalChanged(mcXyz, prevMcXyza, syntaxPieceNode);
		}
		// On the loaded path the previous position was never looked up, so this fetches it for the
		// five-axis overload.
		if (orientationMove && prevMcXyza == null)
		{
			prevMcXyza = ProgramXyzUtil.FindPreviousMcXyzabc(syntaxPieceNode, machineAxisConfig);
		}

		var currSyntaxPiece = syntaxPieceNode.Value;
		if (orientationMove)
		{
			foreach (var act in Resolve(
				         syntaxPieceNode, 
				         dependencyList, 
				         jsonObject, 
				         mcXyz, 
				         prevMcXyza, 
				         moveType,
				         currSyntaxPiece, 
				         ncDiagnosticProgress))
			{
				yield return act;
			}
		}
		else
		{
			foreach (var act in Resolve(
				         syntaxPieceNode, 
				         dependencyList, 
				         jsonObject, 
				         mcXyz.Point,
				         moveType,
				         currSyntaxPiece, 
				         ncDiagnosticProgress))
			{
				yield return act;
			}
		}
	}

	/// <summary>
	/// Three-axis path: moves only the point and leaves orientation untouched.
	/// </summary>
	IEnumerable<IAct> Resolve(
		LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, 
		List<INcDependency> dependencyList, 
		JsonObject jsonObject, 
		vec3d_t mcXyza,
		bool moveType,
		ISentenceCarrier sentenceCarrier,
		NcDiagnosticProgress ncDiagnosticProgress)
	{
		var prev = ProgramXyzUtil.FindPreviousMc(syntaxPieceNode);

		// Prefers the previous piece's position, then the home XYZ; with neither there is no start
		// point and nothing is yielded.
		var prevPlace = prev ?? (dependencyList.OfType<IHomeMcConfig>().FirstOrDefault() is { } c
			? c.HomeMcXyz
			: (vec3d_t?)null);

		if (prevPlace is { } meStartPoint)
		{

		}
		else
		{
			yield break;
		}
		var length = RapidMotionMath.LinearDistance(meStartPoint, mcXyza);
		// A zero-length move has no duration, but a feedrate change on it must still take effect.
		if (length <= 0)
		{
			foreach (var act in ResolveFeedrate(syntaxPieceNode, jsonObject, moveType, sentenceCarrier, ncDiagnosticProgress))
			{
				yield return act;
			}
			yield break;
		}

		TimeSpan time;

		if (moveType)
		{
			var rapid = dependencyList.OfType<IRapidFeedrateConfig>().FirstOrDefault();
			time = RapidMotionMath.LinearRapidDuration(meStartPoint, mcXyza, rapid);
			if (time <= TimeSpan.Zero)
				yield break;
			// Average rapid speed from distance and duration, e.g. 100 over 0.5 s gives 200 per
			// second.
			var rapidSpeed = length / time.TotalSeconds;
			yield return new ActRapid(rapidSpeed);
		}
		else
		{
			var feed = RapidMotionMath.ResolveFeedrateMmds(jsonObject, sentenceCarrier, ncDiagnosticProgress);
			// A non-positive feed means none could be resolved, so a warning is raised and no
			// contour is emitted.
			if (feed <= 0)
			{
				RapidMotionMath.WarnIfUnresolved(syntaxPieceNode, StringTable.GetString459(), dependencyList, ncDiagnosticProgress);
				yield break;
			}
			// Duration is distance over feed, e.g. length 30 at feed 10 per second gives 3 s.
			time = TimeSpan.FromSeconds(length / feed);
			// ActFeedrate is yielded only when IsStartOfSegment reports true for this feed; the
			// contour act is yielded either way.
			if (RapidMotionMath.IsStartOfSegment(syntaxPieceNode, feed))
			{
				yield return new ActFeedrate(feed);
			}
		}

		yield return new ActMcXyzLinearContour(new(meStartPoint, mcXyza), time);
	}

	IEnumerable<IAct> Resolve(
		LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, 
		List<INcDependency> dependencyList, 
		JsonObject jsonObject,
		dvec3d_t mcXyza,
		dvec3d_t? prevMcXyza,
		bool moveType,
		ISentenceCarrier sentenceCarrier,
		NcDiagnosticProgress ncDiagnosticProgress)
	{
		// The home fallback has a zero orientation vector, so a first move from home is measured
		// against that.
		var destino = prevMcXyza ?? (dependencyList.OfType<IHomeMcConfig>().FirstOrDefault() is { } c
			? new dvec3d_t(c.HomeMcXyz,vec3d_t.Zero)
			: (dvec3d_t?)null);
		if (destino is { } meStartPoint)
		{

		}
		else
		{
			yield break;
		}

		// CombinedDistance feeds both the zero-length check and the rapid speed and feed duration
		// below.
		var length = RapidMotionMath.CombinedDistance(meStartPoint, mcXyza);
		if (length <= 0)
		{
			foreach (var act in ResolveFeedrate(syntaxPieceNode, jsonObject, moveType, sentenceCarrier, ncDiagnosticProgress))
			{
				yield return act;
			}
			yield break;
		}

		var kinematics = dependencyList.OfType<IMachineKinematics>().FirstOrDefault();

		TimeSpan time;

		if (moveType)
		{
			var rapid = dependencyList.OfType<IRapidFeedrateConfig>().FirstOrDefault();
			time = RapidMotionMath.RapidDuration(meStartPoint, mcXyza, rapid);
			if (time <= TimeSpan.Zero)
				yield break;
			var rapidSpeed = length / time.TotalSeconds;
			yield return new ActRapid(rapidSpeed);
		}
		else
		{
			var feed = RapidMotionMath.ResolveFeedrateMmds(jsonObject, sentenceCarrier, ncDiagnosticProgress);
			if (feed <= 0)
			{
				RapidMotionMath.WarnIfUnresolved(syntaxPieceNode, StringTable.GetString459(), dependencyList, ncDiagnosticProgress);
				yield break;
			}
			time = TimeSpan.FromSeconds(length / feed);
			if (RapidMotionMath.IsStartOfSegment(syntaxPieceNode, feed))
			{
				yield return new ActFeedrate(feed);
			}
		}

		// Kinematics may be null when no dependency supplies it and is passed on unchanged.
		yield return new ActMcXyzabcLinearContour(new(meStartPoint, mcXyza), time, kinematics);
	}

	static IEnumerable<IAct> ResolveFeedrate(
		LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
		JsonObject jsonObject,
		bool moveType,
		ISentenceCarrier sentenceCarrier,
		NcDiagnosticProgress ncDiagnosticProgress)
	{
		// Rapid moves never produce a feedrate act, even when length is zero.
		if (moveType)
			yield break;
		var feed = RapidMotionMath.ResolveFeedrateMmds(jsonObject, sentenceCarrier, ncDiagnosticProgress);
		if (feed > 0 && RapidMotionMath.IsStartOfSegment(syntaxPieceNode, feed))
		{
			yield return new ActFeedrate(feed);
		}
	}
}
