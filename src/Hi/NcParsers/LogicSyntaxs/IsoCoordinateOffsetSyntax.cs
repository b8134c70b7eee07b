/*
 * Resolves the active work coordinate system for a sentence and writes its offset section and
 * translation. An explicit selection comes from a G54-series word in the program arguments or from
 * an S object carrying a P index, and both are removed from the program object once read. Without
 * one, the id comes from the sentence's current coordinate id or the nearest previous one. The
 * offset is looked up in the dependency list, a zero offset is written when it is not found, and
 * warnings are raised only for explicit selections.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>
/// Modal G54-G59.
/// </summary>
public class IsoCoordinateOffsetSyntax : ISituNcSyntax
{
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;

        factory.Generators.TryAdd(XName, static (e, sp, ext, _, _) => new IsoCoordinateOffsetSyntax(e));
    }

    public static string XName
    {
        get { return "IsoCoordinateOffsetSyntax"; }
    }

    public IsoCoordinateOffsetSyntax()
    { }

    public IsoCoordinateOffsetSyntax(XElement src)
    { }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        JsonObject sentenceObj = syntaxPieceNode.Value.JsonObject;

        // The program object, not the whole sentence, is passed here.
        string? explicitId = SelectG54SeriesCode(sentenceObj[NcCommonKeywords.Program]?.AsObject(), syntaxPieceNode.Value, ncDiagnosticProgress);
        if (explicitId != null)
        {
            // Reading an explicit selection removes entries from the program object, so any empty
            // containers left behind are pruned.
            SoftNcUtil.PruneEmptyEntries(sentenceObj);
        }

        // Precedence runs from the explicit selection, to the id already on this sentence, to the
        // nearest previous one. When all three are null, the sentence is left as is.
        string? selectedId = explicitId ?? CoordinateOffsetUtil.GetCurrentCoordinateId(sentenceObj) ?? CoordinateOffsetUtil.FindPreviousCoordinateId(syntaxPieceNode);

        if (selectedId == null)
        {
            return;
        }

        bool found = CoordinateOffsetUtil.TryResolveOffset(ncDependencyList, selectedId, out vec3d_t effectiveOffset);
        if (explicitId != null)
        {
            ValidateSelection(syntaxPieceNode.Value, selectedId, found, effectiveOffset, ncDiagnosticProgress);
        }

        // An id whose offset is not found still gets a section and translation written, using a
        // zero offset.
        vec3d_t displayOffset = found ? effectiveOffset : vec3d_t.Zero;
        CoordinateOffsetUtil.WriteSection(sentenceObj, selectedId, displayOffset);
        CoordinateOffsetUtil.ComposeTranslation(sentenceObj, displayOffset);
    }

    /// <summary>
    /// Both sources are always read, so both are consumed from the program object. When both are
    /// present, the S{P} index wins over the G word.
    /// </summary>
    private static string? SelectG54SeriesCode(JsonObject? sentenceObj, ISentenceCarrier target, NcDiagnosticProgress progress)
    {
        string? explicitId = TryFindG54SeriesCode(sentenceObj);
        return TryGetExplicitG54SeriesSelection(sentenceObj, target, progress) ?? explicitId;
    }

    private static string? TryFindG54SeriesCode(JsonObject? sentenceObj)
    {
        JsonArray? args = sentenceObj?[NcCycleKeywords.Arguments] as JsonArray;
        if (args is null)
        {
            return null;
        }

        string? found = null;
        foreach (JsonNode? n in args)
        {
            string? value = n?.GetValue<string>();
            if (value == null)
            {
                continue;
            }

            // If several G54-series words appear, the last one in the argument array wins, because
            // the break only ends the key scan. The match ignores case, but the returned id uses
            // the key's own spelling.
            foreach (string key in IsoKeywords.G54Series)
            {
                if (value.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    found = key;
                    break;
                }
            }
        }

        // Every G54-series flag is removed, not only the one that was kept.
        if (found != null)
        {
            foreach (string key in IsoKeywords.G54Series)
            {
                SoftNcUtil.RemoveFlagFromArray(sentenceObj, key);
            }
        }

        return found;
    }

    private static string? TryGetExplicitG54SeriesSelection(JsonObject? programObj, ISentenceCarrier target, NcDiagnosticProgress? progress)
    {
        if (programObj?[NcModeKeywords.S] is not JsonObject sObj)
        {
            return null;
        }

        // S is removed even when its P proves invalid, so a bad selection is reported once and not
        // read again by a later pass.
        programObj.Remove(NcModeKeywords.S);
        JsonNode? pNode = sObj[NcNStyleKeywords.P];

        // P3 and P3.0 both give index 3; P0, P-1, P2.5 or a missing P fall through to the warning.
        if (TryParseG54SeriesIndex(pNode) is int index and >= 1)
        {
            return IsoCoordinateAddressMap.G54p1CoordinateId(index);
        }

        string raw = pNode is JsonValue jv && jv.TryGetValue<string>(out string? s)
            ? s
            : pNode?.ToJsonString() ?? "null";
        progress?.ValidationWarningFmt(target, NcProgress.Deprecated, $"S{{P{raw}}} is invalid; falling back to the current modal coordinate system.");
        return null;
    }

    private static int? TryParseG54SeriesIndex(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        // Numbers and numeric strings are both accepted. Values that are not exact integers go
        // through NumericToInt.
        if (value.TryGetValue<int>(out int integer))
        {
            return integer;
        }

        if (value.TryGetValue<double>(out double real))
        {
            return NumericToInt(real);
        }

        if (value.TryGetValue<string>(out string? text))
        {
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                return i;
            }

            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                return NumericToInt(d);
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts only values within 1e-9 of an integer and below int.MaxValue in magnitude; the
    /// negated comparisons also reject NaN. Example: 2.9999999999 gives 3, while 2.5 gives null.
    /// </summary>
    private static int? NumericToInt(double value)
    {
        double r = Math.Round(value);
        if (!(Math.Abs(value - r) < 1e-9) || !(Math.Abs(r) < int.MaxValue))
        {
            return null;
        }

        return (int)r;
    }

    private static void ValidateSelection(ISentenceCarrier target, string selectedId, bool found, vec3d_t effectiveOffset, NcDiagnosticProgress? progress)
    {
        if (progress is null)
        {
            return;
        }

        // A G54.1 selection warns when the offset is missing or zero. Other ids warn only when the
        // offset is missing, and under a different configuration category.
        if (IsoCoordinateAddressMap.TryParseG54p1Index(selectedId, out int p1Index))
        {
            if (!found || effectiveOffset.IsZero)
            {
                progress.ConfigurationWarningFmt(target, NcConfiguration.Feature, $"G54.1 P{p1Index} offset is empty or zero.");
            }
        }
        else if (!found)
        {
            progress.ConfigurationWarningFmt(target, NcConfiguration.Factory, $"IsoCoordinateOffsetDependency does not contain selected offset: {selectedId}");
        }
    }
}
