/*
 * Turns one parsed NC piece tagged as linear motion into a timed polar linear contour. It skips
 * pieces that carry the skip flag, and it requires offset start and end positions and a positive
 * feedrate. The duration comes from both endpoints taken relative to a stored center, together
 * with the rapid rate of the rotary axis. A feedrate act comes before the contour when the piece
 * starts a segment.
 */
using System.Xml.Linq;
using DrameLio.Acts;
using Hi.Geom;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Common.Messages;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using App.Localization;
using App.Motion;

namespace Hi.NcParsers.Semantics;

public class McPolarLinearMotionSemantic : INcSemantic, IMakeXmlSource
{
    public static void Reg(XFactory? factory = null) =>
        (factory ?? XFactory.Default).Generators.TryAdd(XName,
            static (xEle, baseDirectory, relFile, progress, _) =>
                new McPolarLinearMotionSemantic());

    public static string XName => StringTable.McPolarLinearMotionSemanticName();

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) =>
        new(XName);

    public string DisplayName => XName;

    public IEnumerable<IAct> Resolve(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> dependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var jsonObj = syntaxPieceNode.Value.JsonObject;
        if (jsonObj[StringTable.CachedText294()]?.AsObject() is not { } jsonObjSemantic)
            yield break;
        if (jsonObjSemantic[StringTable.CachedText295()]?.GetValue<string>() != StringTable.LinearMotionTypeName())
            yield break;
        // A missing skip flag counts as false.
        if (jsonObjSemantic[StringTable.LinearSkipKey()]?.GetValue<bool>() ?? false)
            yield break;
        if (!MotionStateUtil.TryGetOffsetPositions(syntaxPieceNode, out var ijk0, out var ijk1))
            yield break;
        var syntaxPiece = syntaxPieceNode.Value;
        var feedrateInferred = RapidMotionMath.ResolveFeedrateMmds(jsonObj, (ISentenceCarrier)syntaxPiece, ncDiagnosticProgress);
        var dist = ijk1 - ijk0;
        var distLen = dist.Length;
        // The unresolved-feedrate warning is raised only when there is real movement. A
        // zero-length move without a feedrate passes silently.
        if (feedrateInferred <= 0)
        {
            if (distLen > 0)
            {
                RapidMotionMath.WarnIfUnresolved(syntaxPieceNode,
                    StringTable.LinearMotionTypeName(),
                    dependencyList,
                    ncDiagnosticProgress);
            }
            yield break;
        }
        // A zero-length move yields at most the feedrate act.
        if (distLen <= 0)
        {
            if (RapidMotionMath.IsStartOfSegment(syntaxPieceNode, feedrateInferred))
                yield return new ActFeedrate(feedrateInferred);
            yield break;
        }
        var axis = MotionStateUtil.ParsePolarPair(jsonObj);
        // With no stored center state, the origin is used, so the endpoints enter the duration
        // calculation unchanged.
        var arcCenter = MotionStateUtil.ReadVec3dState(jsonObj) ?? vec3d_t.Zero;
        var time = MotionStateUtil.CalculateRapidMoveDuration(
            ijk0 - arcCenter, ijk1 - arcCenter, feedrateInferred,
            MotionStateUtil.GetRapidFeedrateRad(dependencyList, axis.RotaryAxis));
        // A non-positive duration drops the move without a warning.
        if (time <= TimeSpan.Zero)
            yield break;
        var arcPolarPos = MotionStateUtil.GetPreviousPositionPair(syntaxPieceNode);
        // The value named arc holds the normal-axis deviation at the end point and is passed
        // unchanged to the contour.
        var arc = MotionStateUtil.GetNormalAxisDeviation(jsonObj, ijk1);
        if (RapidMotionMath.IsStartOfSegment(syntaxPieceNode, feedrateInferred))
            yield return new ActFeedrate(feedrateInferred);
        yield return new ActMcPolarLinearContour(
            arcPolarPos, new(ijk0, ijk1), time, arc, axis.Mode);
    }
}
