/*
 * Turns incremental axis words in a sentence into absolute values and keeps the original
 * incremental amounts in a separate IncrementalResolve record. Build acts only when positioning
 * mode is incremental or the sentence has an axis position-type object. For each configured path
 * that leads to a JSON object, it visits every axis name. Coded overrides go through
 * CodedPositionUtil; other incremental words are added to the previous position. X, Y and Z take
 * their previous value from the last program position, and other axes take it from the previous
 * machine axis degrees. The paths round-trip through XML as slash-joined Path elements.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>
/// Keep track of the NC program's incremental-coordinates snapshot
/// </summary>
public class IncrementalResolveSyntax : ISituNcSyntax
{
    private const string ElementPath = "Path";
    private const string Delimiter = "/";

    /// <summary>
    /// Each inner list is a key path from the sentence root to an object whose axis words are
    /// resolved.
    /// </summary>
    private readonly List<List<string>> workingPathList;

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;

        factory.Generators.TryAdd(XName, static (e, sp, ext, _, _) => new IncrementalResolveSyntax(e));
    }

    public static string XName
    {
        get { return "IncrementalResolveSyntax"; }
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        XElement src = new XElement(XName);
        foreach (List<string> l in WorkingPathList)
        {
            src.Add(new XElement(ElementPath, string.Join(Delimiter, l)));
        }

        return src;
    }

    public List<List<string>> WorkingPathList
    {
        get { return workingPathList; }
    }

    /// <summary>
    /// Resolves the program object and an IncrementalResolve object under it; a new instance and
    /// list are built on each access.
    /// </summary>
    public static IncrementalResolveSyntax Default
    {
        get
        {
            return new IncrementalResolveSyntax(
            [
                [NcCommonKeywords.Program],
                [NcCommonKeywords.Program, NcKeyKeywords.IncrementalResolve]
            ]);
        }
    }

    public IncrementalResolveSyntax(List<List<string>> workingPathList)
    {
        this.workingPathList = workingPathList;
    }

    public IncrementalResolveSyntax(XElement src)
    {
        // Only a source with no child elements takes Default; one with children but no Path
        // elements yields an empty list and resolves nothing. Empty segments are dropped, so
        // "Program//X" splits into two segments.
        workingPathList = src.HasElements ? src.Elements(ElementPath).Select(static c => c.Value.Split(Delimiter, StringSplitOptions.RemoveEmptyEntries).ToList()).ToList() : Default.WorkingPathList;
    }

    public string Name => XName;

    /// <summary>
    /// These names are used when no IMachineAxisConfig is given or its AxisNames is empty.
    /// </summary>
    private static readonly string[] DefaultAxisNames =
    [
        NcAddressKeywords.X,
        NcAddressKeywords.Y,
        NcAddressKeywords.Z,
        NcAddressKeywords.A,
        NcAddressKeywords.B,
        NcAddressKeywords.C,
    ];

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        JsonObject sentenceObj = syntaxPieceNode.Value.JsonObject;
        // A missing Positioning or Mode node counts as not incremental.
        bool isIncrementalMode = sentenceObj[NcModeKeywords.Positioning]?.AsObject()?[NcModeKeywords.Mode]?.GetValue<string>() == NcModeKeywords.Incremental;
        JsonObject? el = sentenceObj[NcModeKeywords.AxisPositionType]?.AsObject();
        if (!isIncrementalMode && el == null)
        {
            return;
        }

        IEnumerable<string> axisNames = GetAxisNames(ncDependencyList);
        vec3d_t newPt = ProgramXyzUtil.GetLastProgramXyz(syntaxPieceNode);
        SyntaxPiece sp = syntaxPieceNode.Value;
        IIndexingPositionConfig? coordinateConfig = ncDependencyList.OfType<IIndexingPositionConfig>().FirstOrDefault();

        // Paths that are missing or do not end at a JSON object are skipped.
        foreach (List<string> path in WorkingPathList)
        {
            if (JsonUtil.GetJsonNodeByPath(sentenceObj, path) is JsonObject jo)
            {
                ResolvePosArgs(sentenceObj, path, jo, axisNames, newPt, syntaxPieceNode, isIncrementalMode, el, coordinateConfig, sp, ncDiagnosticProgress);
            }
        }
    }

    private static void ResolvePosArgs(JsonObject rootJ, List<string> path, JsonObject jo, IEnumerable<string> axisNames, vec3d_t newPt, LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, bool isIncrementalMode, JsonObject? el, IIndexingPositionConfig? coordinateConfig, ISentenceCarrier ctx, NcDiagnosticProgress progress)
    {
        foreach (string nd in axisNames)
        {
            string? posType = el?[nd]?.GetValue<string>();

            // For a coded override, the axis value is replaced by the resolved target, or by the
            // previous position when resolution fails. The position type is overwritten with
            // resolvedMode, and the incremental rule below is skipped.
            if (CodedPositionUtil.IsCodedOverride(posType))
            {
                double? codeValue = SoftNcUtil.GetParsedDouble(jo, nd, ctx, progress);
                if (codeValue != null)
                {
                    double validRefPos = GetPrevValue(newPt, nd, syntaxPieceNode);
                    bool resolved = CodedPositionUtil.TryResolveCodedTarget(coordinateConfig, nd, posType, codeValue.Value, validRefPos, ctx, progress, out double resolvedTarget, out string resolvedMode);
                    jo[nd] = resolved ? resolvedTarget : validRefPos;
                    el![nd] = resolvedMode;
                }
                continue;
            }

            // An axis's own position type takes precedence: it is incremental only if that type is
            // I. The global mode applies only to axes with no type, so an axis marked with another
            // type stays absolute even in incremental mode.
            if (posType is not null ? posType == NcCycleKeywords.I : isIncrementalMode)
            {
                JsonObject? existingAncestor = GetAncestorJsonObject(rootJ, path, false);
                // If the record already holds this axis, the value was resolved earlier and is not
                // offset again, so running Build twice on a sentence does not double the shift.
                if (existingAncestor?[nd] is null)
                {
                    double? abs = SoftNcUtil.GetParsedDouble(jo, nd, ctx, progress);
                    if (abs != null)
                    {
                        // Example: a previous X of 10 with incremental X5 becomes X 15, and 5 is
                        // stored under the record at the matching path.
                        jo[nd] = GetPrevValue(newPt, nd, syntaxPieceNode) + abs.Value;
                        GetAncestorJsonObject(rootJ, path, true)![nd] = abs.Value;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks the IncrementalResolve record on the sentence root along path, skipping a leading
    /// Program segment, so the path [Program] maps to the record itself. With ctr false it returns
    /// null at the first missing level. With ctr true it creates missing objects, replacing any
    /// non-object value on the way.
    /// </summary>
    private static JsonObject? GetAncestorJsonObject(JsonObject rootJ, List<string> path, bool ctr)
    {
        JsonObject? r = rootJ[NcModeKeywords.IncrementalResolve] as JsonObject;
        if (r is null)
        {
            if (!ctr)
                return null;
            r = new JsonObject();
            rootJ[NcModeKeywords.IncrementalResolve] = r;
        }

        for (int i = 0; i < path.Count; i++)
        {
            if (i == 0 && path[i] == NcCommonKeywords.Program) continue;
            if (r[path[i]] is not JsonObject jo)
            {
                if (!ctr)
                    return null;
                jo = new JsonObject();
                r[path[i]] = jo;
            }
            r = jo;
        }

        return r;
    }

    private static IEnumerable<string> GetAxisNames(List<INcDependency> ncDependencyList)
    {
        IEnumerable<string>? axisNames = ncDependencyList.OfType<IMachineAxisConfig>().FirstOrDefault()?.AxisNames;
        return axisNames?.Any() == true ? axisNames : DefaultAxisNames;
    }

    private static double GetPrevValue(vec3d_t newPt, string nd, LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
    {
        if (nd == NcAddressKeywords.X) return newPt.X;
        if (nd == NcAddressKeywords.Y) return newPt.Y;
        if (nd == NcAddressKeywords.Z) return newPt.Z;
        // Other axes use the previous machine axis value in degrees, or 0 when none is found.
        return RotaryAxisUtil.FindPreviousMcAxisDeg(syntaxPieceNode, nd).GetValueOrDefault();
    }
}
