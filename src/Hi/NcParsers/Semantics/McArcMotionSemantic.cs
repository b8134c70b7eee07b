/*
 * Turns one parsed sentence into machining acts, but only when its motion object is of the arc
 * kind. Resolve reads the end point and takes the start from the last program position. It then
 * resolves the feed rate and asks RapidMotionMath for a spiral contour. It yields a feed-rate act
 * first when a segment starts, then the contour. Reg must run before XML loading can rebuild this
 * semantic from its element name.
 */
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Syntaxs;
using DrameLio.Acts;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.Semantics;

public class McArcMotionSemantic: INcSemantic, IMakeXmlSource
{
    /// <summary>
    /// 将当前类型的构造函数注册到XML读取引擎中。
    /// </summary>
    /// <param name="factory">如果为空，则采用默认的工厂。</param>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd keeps any generator already registered under this name, so repeated Reg calls do
        // not replace it; the lambda ignores its arguments because the semantic holds no state.
        factory.Generators.TryAdd(XName, (d, e, f, g, h) =>
        {
            return new McArcMotionSemantic();
        });
    }
    public static string XName => CommonStrings.Get("NcParsers.Semantics.McArcMotion.XName");

    public XElement MakeXmlSource(string baseDirectory, string? relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public string DisplayName => XName;

    public IEnumerable<IAct> Resolve(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> dependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        JsonObject currsentenceJsonObject = syntaxPieceNode.Value.JsonObject;
        // Sentences without a motion object, or whose kind differs, yield no acts.
        if (currsentenceJsonObject[CommonStrings.Get("NcParsers.Semantics.McArcMotion.PropMotion")]?.AsObject() is not { } motionJsonObject)
        {
            yield break;
        }
        if (motionJsonObject[CommonStrings.Get("NcParsers.Semantics.McArcMotion.PropKind")]?.GetValue<string>() != CommonStrings.Get("NcParsers.Semantics.McArcMotion.KindValue"))
        {
            yield break;
        }

        // A missing or unreadable end point ends the sequence with nothing yielded.
        if (SoftNcUtil.GetVec3d(currsentenceJsonObject, CommonStrings.Get("NcParsers.Semantics.McArcMotion.PropEnd")
                , syntaxPieceNode.Value, ncDiagnosticProgress) is { } xTrajEnd)
        {
        }
        else { yield break; }

        var xSweepXyz = Hi.NcParsers.LogicSyntaxs.ProgramXyzUtil.GetLastProgramXyz(syntaxPieceNode);

        var feedRate = RapidMotionMath.ResolveFeedrateMmds(currsentenceJsonObject, syntaxPieceNode.Value, ncDiagnosticProgress);
        // A zero or negative rate counts as unresolved: a warning is raised and no motion is
        // emitted.
        if (feedRate <= 0)
        {
            RapidMotionMath.WarnIfUnresolved(syntaxPieceNode, CommonStrings.Get("NcParsers.Semantics.McArcMotion.KindValue"), dependencyList, ncDiagnosticProgress);
            yield break;
        }
        var machineAxisConfig = dependencyList.OfType<IMachineAxisConfig>().FirstOrDefault();
        var ret1 = RapidMotionMath.CreateSpiralContour(motionJsonObject, xSweepXyz, xTrajEnd, feedRate
            , syntaxPieceNode, machineAxisConfig, syntaxPieceNode.Value, ncDiagnosticProgress, null);
        // The feed-rate act is yielded before the contour, keeping the rate change ahead of the
        // motion.
        if (RapidMotionMath.IsStartOfSegment(syntaxPieceNode, feedRate))
        {
            yield return new ActFeedrate(feedRate);
        }
        // CreateSpiralContour may return null; then only the feed-rate act, if any, is yielded.
        if (ret1 is { } xret)
        {
            yield return xret;
        }
    }
}
