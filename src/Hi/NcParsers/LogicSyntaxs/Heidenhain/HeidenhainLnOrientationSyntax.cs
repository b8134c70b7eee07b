/*
 * Reads the LN orientation entry of one sentence and turns its tool-direction and surface-normal
 * fields into vectors. It writes the normal back as a surface normal, and writes a unit pip vector
 * when RTCP is judged active. Build gets both vectors from _Extract and gets the RTCP state from
 * _IsRtcpActive. _IsRtcpActive checks this sentence's on/off switches first, then the nearest
 * earlier RTCP record. The tool vector is preferred over the normal. Diagnostics flag a normal
 * with no normal on the previous sentence, a tool vector without RTCP, a zero vector, a non-unit
 * vector and an unrecognised geometry frame. The consumed function entry is then removed and empty
 * entries are pruned.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.ParsingSyntaxs.Heidenhain;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain;

/// <summary>
/// LN 句带 TX/TY/TZ、NX/NY/NZ 字段时，写入工件表面法向与刀具方向向量。
/// <para>倾斜坐标下 TX TY TZ 是工具刀头方向，NX NY NZ 是工件表面法向。</para>
/// </summary>
public class HeidenhainLnOrientationSyntax : ISituNcSyntax
{
    /// <summary>
    /// Registers a generator that builds a parameterless instance for XName, using XFactory.Default
    /// when no factory is passed.
    /// </summary>
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (xe, baseDirectory, cultureName, progress, args)
            => new HeidenhainLnOrientationSyntax());
    }

    public static string XName => NcSaxNames.HeidenhainLnOrientationSyntax;
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new XElement(XName);
    public HeidenhainLnOrientationSyntax() { }
    public HeidenhainLnOrientationSyntax(XElement src) { }

    public string Name => XName;

    /// <summary>
    /// Raw-text labels stored next to each written vector, so later readers can tell whether it
    /// came from the T fields or the N fields.
    /// </summary>
    public const string TVectorTerm = "TX/TY/TZ";
    public const string NVectorTerm = "NX/NY/NZ";

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        var jo = syntaxPieceNode.Value.JsonObject;
        var functionsObj = jo[NcSaxNames.Functions]?.AsObject();
        var lnOrientationJo = functionsObj?[NcSaxNames.HeidenhainLnOrientationSyntax]?.AsObject();
        // Sentences without an LN orientation entry are left completely untouched: nothing is
        // written, removed or pruned.
        if (lnOrientationJo is null) return;

        var toolVector = _Extract(lnOrientationJo, HeidenhainLnSyntax.ToolVectorTags);
        var normal = _Extract(lnOrientationJo, HeidenhainLnSyntax.NormalTags);
        // The RTCP state is needed before a vector is chosen, because a tool vector only counts
        // under RTCP.
        var hasRtcp = _IsRtcpActive(syntaxPieceNode, functionsObj);

        if (normal is not null)
        {
            // The normal is written whatever the RTCP state is, and before any length check, so a
            // non-unit normal is stored as given.
            jo[SyntaxNamesForXyz.SurfaceNormal] = new JsonObject
            {
                [NcSaxNames.Valued] = new JsonObject { [NcSaxNames.X] = normal.Value.X, [NcSaxNames.Y] = normal.Value.Y, [NcSaxNames.Z] = normal.Value.Z },
                [NcSaxNames.RawText] = NVectorTerm
            };
            // The warning depends only on whether the previous sentence has a surface-normal
            // entry. A sentence with no predecessor indexes nothing, so it does not warn.
            if (syntaxPieceNode.Previous?.Value.JsonObject[SyntaxNamesForXyz.SurfaceNormal] is null)
                ncDiagnosticProgress?.UnsupportedWarning(syntaxPieceNode.Value,
                    "Heidenhain--LnOrientation-NVectorNotTiltedGeometryCoord",
                    "N-vector outside inclined tool coordinate system.",
                    default);
        }

        vec3d_t? vector = null;
        string rawText = null;
        // The tool vector takes priority. Example: an LN with TX/TY/TZ and NX/NY/NZ under RTCP
        // yields the T vector. Without RTCP the T vector is dropped with a warning, and the normal
        // is not used in its place, because that branch is an else-if.
        if (toolVector is { } tv)
        {
            if (hasRtcp)
            {
                vector = tv;
                rawText = TVectorTerm;
            }
            else
                ncDiagnosticProgress?.UnsupportedWarning(syntaxPieceNode.Value,
                    "Heidenhain--LnOrientation-TVectorNotTiltedGeometryCoord",
                    "TX/TY/TZ only takes effect in tilted-plane machining (RTCP).",
                    default);
        }
        else if (normal is { } n && hasRtcp)
        {
            vector = n;
            rawText = NVectorTerm;
        }

        if (vector is { } v)
        {
            var magnitude = v.Length;
            // A length below 1e-9 counts as zero: an error is reported and no pip vector is
            // written. The LN entry is still removed below.
            if (magnitude < 1e-9)
                ncDiagnosticProgress?.ValidationErrorFmt(syntaxPieceNode.Value,
                    "Heidenhain--LnOrientation-ZeroVector",
                    $"{rawText} vector is zero.",
                    default);
            else
            {
                // The tolerance is 1e-3. Example: (0,0,2) has magnitude 2, so it warns and becomes
                // (0,0,1). A magnitude of 1.0005 is kept unscaled.
                if (Math.Abs(magnitude - 1) > 1e-3)
                {
                    ncDiagnosticProgress?.UnsupportedWarningFmt(syntaxPieceNode.Value,
                        "Heidenhain--LnOrientation-VectorNormalized",
                        $"{rawText} vector magnitude {magnitude} is not 1; will be normalized.",
                        default);
                    v /= magnitude;
                }

                // The frame comes from this sentence first, otherwise from the nearest earlier
                // one. If neither has a frame, no frame warning is given.
                var geometryFrame = TiltTransformUtil.GetCurrentMode(jo) ?? TiltTransformUtil.FindPreviousMode(syntaxPieceNode);
                if (geometryFrame is not null && geometryFrame != NcSaxNames.WorkpieceCoord && !TiltTransformUtil.IsPlainGeometryFrame(geometryFrame))
                    ncDiagnosticProgress?.UnsupportedWarning(syntaxPieceNode.Value,
                        "Heidenhain--LnOrientation-UnknownFrame",
                        "Current geometry frame is not a Heidenhain tilted-plane frame (TCS1/3 or <empty>).",
                        default);

                // Only the chosen, possibly rescaled vector is stored; the normal written above
                // keeps its raw values.
                _SetVector(jo, SyntaxNamesForXyz.PipVector, v, rawText);
            }
        }

        // functionsObj cannot be null here, since lnOrientationJo was read from it.
        functionsObj.Remove(NcSaxNames.HeidenhainLnOrientationSyntax);
        SoftNcUtil.PruneEmptyEntries(jo);
    }

    private static void _SetVector(JsonObject jo, string key, vec3d_t vector, string rawText)
    {
        jo[key] = new JsonObject
        {
            [NcSaxNames.Valued] = new JsonObject { [NcSaxNames.X] = vector.X, [NcSaxNames.Y] = vector.Y, [NcSaxNames.Z] = vector.Z },
            [NcSaxNames.RawText] = rawText
        };
    }

    /// <summary>
    /// 读取三个分量字段；至少一个有值时返回向量，缺失分量按 0 处理。
    /// </summary>
    private static vec3d_t? _Extract(JsonObject jo, string[] tags)
    {
        // Nullable slots only feed the found flag; any missing component later becomes 0.
        var values = new double?[3];
        var found = false;
        for (var i = 0; i < 3; i++)
        {
            // A component that is absent or not readable as a double is treated the same way. tags
            // needs at least three entries.
            if (jo[tags[i]] is JsonValue value && value.TryGetValue<double>(out var component))
            {
                values[i] = component;
                found = true;
            }
        }
        if (!found) return null;
        // Example: only TZ=1 present gives (0,0,1); only TX=0 present still gives (0,0,0), which
        // Build reports as a zero vector.
        return new vec3d_t(values[0] ?? 0, values[1] ?? 0, values[2] ?? 0);
    }

    /// <summary>
    /// 判定 RTCP 是否生效：本句的开 / 关优先（同句既开又关视为未生效）；
    /// 否则向前查找最近一句 RTCP 记录，遇到 Objoid 即停止。
    /// </summary>
    private static bool _IsRtcpActive(LazyLinkedListNode<SyntaxPiece> lnNode, JsonObject lnFunctionsObj)
    {
        var m128Jo = lnFunctionsObj?[NcSaxNames.M128]?.AsObject();
        var tcpmJo = lnFunctionsObj?[NcSaxNames.Tcpm]?.AsObject();
        // A TCPM entry whose Reset is true counts as switching RTCP off, not on.
        var tcpmReset = tcpmJo is not null && (tcpmJo[NcSaxNames.Reset]?.GetValue<bool>() ?? false);
        var hasM129 = lnFunctionsObj is not null && SoftNcUtil.HasFlagInArray(lnFunctionsObj, NcSaxNames.M129);
        var switchesOn = m128Jo is not null || (tcpmJo is not null && !tcpmReset);
        var switchesOff = hasM129 || tcpmReset;
        // When one sentence both switches on and off, for example M128 together with M129, the
        // result is off.
        if (switchesOn && switchesOff) return false;
        if (switchesOn) return true;
        if (switchesOff) return false;

        var prev = lnNode.Previous;
        if (prev is null) return false;

        // Walks the nodes yielded by EnumerateBack from the previous sentence and stops at the
        // first that decides.
        foreach (var n in prev.EnumerateBack())
        {
            // An Objoid entry is a boundary: RTCP records before it do not carry over, so the
            // result is off.
            if (n.Value.JsonObject[NcSaxNames.Base.Objoid] is not null)
                return false;

            var term = n.Value.JsonObject[NcSaxNames.HeidenhainRtcpSyntax]?.AsObject()?[NcSaxNames.RawText]?.GetValue<string>();
            // The nearest recorded RTCP raw text decides; IsRtcpTerm says whether that term means
            // on.
            if (term is not null)
                return HeidenhainRtcpSyntax.IsRtcpTerm(term);
        }

        // No record and no boundary found means RTCP is treated as off.
        return false;
    }
}
