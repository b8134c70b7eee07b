/*
 * Turns Heidenhain coordinate-offset cycles on a parsed piece into machine-state JSON. Build reads
 * the piece's nested cycle block and sends cycle 247 to a datum-table preset and cycle 7 to a datum shift,
 * taken either from a table row or from direct values. An applied cycle writes a section and a
 * translation transform, then strips the cycle-definition keys it consumed. When no cycle applies
 * or its input is rejected, the previous linked piece's DatumShift section is copied forward and
 * re-resolved against the datum table. This relies on the previous node's JSON already holding its
 * section.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.ParsingSyntaxs.Heidenhain;
using Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain;

/// <summary>
/// Heidenhain 座標オフセット系のサイクル（247: データムプリセット / 7: データムシフト）を処理する。
/// </summary>
public class HeidenhainCoordinateOffsetSyntax : ISituNcSyntax
{
    /// <summary>
    /// DatumShiftセクション名。
    /// </summary>
    public const string DatumShiftSection = "DatumShift";
    /// <summary>
    /// ShiftIdのキー。
    /// </summary>
    public const string ShiftIdKey = "ShiftId";
    /// <summary>
    /// G7（Datum Shift）相当の擬似ShiftId。
    /// </summary>
    public const string DirectShiftId = "DATUM_SHIFT_DIRECT";
    /// <summary>
    /// Datum Shiftとして登録したトランスフォームのソース名。
    /// </summary>
    public const string DatumShiftTransformSource = "DatumShift";
    /// <summary>
    /// DatumShiftセクションに書き込む傾斜面フラグのキー。
    /// </summary>
    public const string InTiltedFrameKey = "InTiltedFrame";

    public static void Reg(XFactory? factory = null)
    {
        // Without a factory, registration goes into the shared default, and the cycle-definition
        // syntax is registered in the same factory alongside this one.
        factory ??= XFactory.Default;
        HeidenhainCyclDefSyntax.Reg(factory);
        // The generator ignores the directory, file, progress and extra arguments and builds from
        // the XML element, which carries no settings.
        factory.Generators.TryAdd(XName, (XElement xml, string baseDirectory, string relFile, IProgress<IMessage> _, object[] _) => new HeidenhainCoordinateOffsetSyntax(xml));
    }

    public static string XName => "HeidenhainCoordinateOffsetSyntax";

    public HeidenhainCoordinateOffsetSyntax() { }

    public HeidenhainCoordinateOffsetSyntax(XElement? src)
    {
        // 設定項目なし
    }

    /// <summary>
    /// Serializes to an empty element named XName, because the syntax has no configurable state.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new XElement(XName);

    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        JsonObject json = syntaxPieceNode.Value.JsonObject;
        JsonObject? formerCycle = json.GetNestedObject();
        // A missing cycle block or cycle number leaves cycleNo null, so control falls through to the
        // carry-forward step.
        int? cycleNo = formerCycle?[HeiParsingSyntaxsStaticHelper.CycleDefine]?.GetValue<int>();

        if (cycleNo == 247)
        {
            // サイクル247: データムテーブルの指定行のプリセット値を適用する。
            if (TryApplyG247(json, formerCycle!, ncDependencyList, syntaxPieceNode.Value, ncDiagnosticProgress))
                return;
        }
        else if (cycleNo == 7)
        {
            // サイクル7: テーブル行または直接指定の値でデータムシフトを書き込む。
            if (TryApplyG7(json, formerCycle!, ncDependencyList, syntaxPieceNode, ncDiagnosticProgress))
                return;
        }

        // Reached for any other cycle, for no cycle, or when a 247/7 handler warned and returned
        // false, so rejected input keeps the previous shift instead of clearing it.
        RegisterLinearization(json, syntaxPieceNode, ncDependencyList);
    }

    private bool TryApplyG247(JsonObject json, JsonObject formerCycle, List<INcDependency> ncDependencyList,
        ISentenceCarrier sentenceCarrier, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        JsonNode? shiftIdNode = formerCycle["P1"];
        // P1 holds the table row, and a numeric value is tried first and rounded; Math.Round
        // rounds midpoints to even, so 2.5 gives row 2.
        double? parsedValue = shiftIdNode == null ? null : Common.JsonUtil.GetDouble(shiftIdNode);
        int rowNumber;
        if (parsedValue != null)
            rowNumber = (int)Math.Round(parsedValue.Value);
        else
        {
            // A textual row such as "+5" has its leading plus signs trimmed before int parsing,
            // giving row 5.
            string? shiftIdText = shiftIdNode?.GetValue<string>();
            if (shiftIdText == null || !int.TryParse(shiftIdText.TrimStart('+'), out rowNumber))
            {
                ncDiagnosticProgress?.ValidationWarning(sentenceCarrier, "Heidenhain G247warn1", "Heidenhain G247 cycleDefError: 行指定が数値ではありません。", null);
                return false;
            }
        }

        HeidenhainDatumTable? datumTable = ncDependencyList.OfType<HeidenhainDatumTable>().FirstOrDefault();
        // Without a datum table dependency the preset is the zero vector, so the cycle still
        // writes a section.
        vec3d_t preset = datumTable?.GetDatumPreset(rowNumber) ?? vec3d_t.Zero;
        // Row 3 gives the id "DatumShift3", the form that TryGetCurrentRotation later parses back
        // into a row number.
        string shiftId = $"{DatumShiftSection}{rowNumber}";

        CoordinateOffsetUtil.WriteSection(json, shiftId, preset);
        CoordinateOffsetUtil.ComposeTranslation(json, preset);
        // P1 and the cycle text are consumed here, so they go along with the common cycle keys.
        RemoveCycleDefFields(json, formerCycle, "P1", "CycleDefText");
        return true;
    }

    /// <summary>
    /// Removes the cycle number, ParamsCommentsIndices and the handler's extra keys from FormerCycle, then
    /// calls PruneEmptyEntries on the whole piece JSON.
    /// </summary>
    private static void RemoveCycleDefFields(JsonObject json, JsonObject formerCycle, params string[] extraKeys)
    {
        formerCycle.Remove(HeiParsingSyntaxsStaticHelper.CycleDefine);
        formerCycle.Remove("ParamsCommentsIndices");
        foreach (string key in extraKeys)
            formerCycle.Remove(key);
        SoftNcUtil.PruneEmptyEntries(json);
    }

    private bool TryApplyG7(JsonObject json, JsonObject formerCycle, List<INcDependency> ncDependencyList,
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        ISentenceCarrier sentenceCarrier = syntaxPieceNode.Value;
        // A datum number selects the table form, which does not reject input and falls back to the
        // zero vector when no datum table is present.
        if (formerCycle[SoftNcUtil.Datum] is { } shiftNumberNode)
        {
            int rowNumber = shiftNumberNode.GetValue<int>();
            HeidenhainDatumTable? datumTable = ncDependencyList.OfType<HeidenhainDatumTable>().FirstOrDefault();
            vec3d_t slash = datumTable?.GetDatumShift(rowNumber) ?? vec3d_t.Zero;
            WriteDatumShiftSection(json, $"{DatumShiftSection}{rowNumber}", slash, RotationConsidered(json));
            RemoveCycleDefFields(json, formerCycle, SoftNcUtil.Datum);
            return true;
        }

        // Direct values may be nested in the Shift object or sit on the cycle block itself; dlView points
        // at whichever holds them, and the cleanup below depends on which one it was.
        JsonObject dlView = formerCycle[CyclDefSyntax.Shift] as JsonObject ?? formerCycle;
        double? x1 = SoftNcUtil.GetParsedDouble(dlView, SoftNcUtil.G247X1, sentenceCarrier, ncDiagnosticProgress);
        double? y1 = SoftNcUtil.GetParsedDouble(dlView, SoftNcUtil.G247Y1, sentenceCarrier, ncDiagnosticProgress);
        double? z1 = SoftNcUtil.GetParsedDouble(dlView, SoftNcUtil.G247Z1, sentenceCarrier, ncDiagnosticProgress);
        // Each axis has a plain value and a DL-prefixed one, and DlAddress builds the DL key from
        // the plain key.
        double? x2 = SoftNcUtil.GetParsedDouble(dlView, DlAddress(SoftNcUtil.G247X1), sentenceCarrier, ncDiagnosticProgress);
        double? y2 = SoftNcUtil.GetParsedDouble(dlView, DlAddress(SoftNcUtil.G247Y1), sentenceCarrier, ncDiagnosticProgress);
        double? z2 = SoftNcUtil.GetParsedDouble(dlView, DlAddress(SoftNcUtil.G247Z1), sentenceCarrier, ncDiagnosticProgress);
        // The cycle is rejected only when all six values are missing, so a single given axis is
        // enough to write a shift.
        if (x1 == null && y1 == null && z1 == null && x2 == null && y2 == null && z2 == null)
        {
            ncDiagnosticProgress?.ValidationWarning(sentenceCarrier, "Heidenhain G7warn1", "Heidenhain G7 cycleDefError: 設定値が未定義です。", null);
            return false;
        }

        vec3d_t g7Anchor = vec3d_t.Zero;
        // The previous shift becomes the anchor only when some DL value exists, because Dsum uses
        // the anchor only for an axis that has a DL value but no plain value.
        if (x2 != null || y2 != null || z2 != null)
        {
            if (TryGetCurrentRotation(syntaxPieceNode, ncDependencyList, out _, out vec3d_t activeRotation))
                g7Anchor = activeRotation;
        }

        // The direct shift uses the bare id "DatumShift", which has no row suffix, so later pieces
        // read back its stored X/Y/Z. With a previous X of 10: DLX=5 alone gives 15, X=3 with
        // DLX=5 gives 8, X=3 alone gives 3, and an axis with neither gives 0.
        WriteDatumShiftSection(json, DatumShiftSection,
            new vec3d_t(Dsum(x1, x2, g7Anchor.X), Dsum(y1, y2, g7Anchor.Y), Dsum(z1, z2, g7Anchor.Z)),
            RotationConsidered(json));

        // Values read from the cycle block directly must be removed key by key; otherwise dropping the
        // Shift wrapper removes them all.
        if (ReferenceEquals(dlView, formerCycle))
        {
            foreach (string key in new[] { SoftNcUtil.G247X1, SoftNcUtil.G247Y1, SoftNcUtil.G247Z1 })
            {
                formerCycle.Remove(key);
                formerCycle.Remove(DlAddress(key));
            }
            RemoveCycleDefFields(json, formerCycle);
        }
        else
        {
            RemoveCycleDefFields(json, formerCycle, CyclDefSyntax.Shift);
        }
        return true;
    }

    private static string DlAddress(string address) => "DL" + address;

    /// <summary>
    /// True only when a tilt mode is set, is not ModeNone, and the JSON already has a transform
    /// entry named "Tilt" that the shift can be inserted before.
    /// </summary>
    private static bool RotationConsidered(JsonObject json)
    {
        string? mode = TiltTransformUtil.GetCurrentMode(json);
        return mode != null && mode != TiltTransformUtil.ModeNone
            && TransformationUtil.HasTransformEntry(json, "Tilt");
    }

    /// <summary>DatumShiftセクションを書き込み、対応する平行移動トランスフォームを登録する。</summary>
    private static void WriteDatumShiftSection(JsonObject json, string shiftId, vec3d_t vec, bool considerRotation)
    {
        // The new section replaces any DatumShift section already on this piece rather than
        // merging with it.
        JsonObject section = new(){
            [CoordinateOffsetUtil.IdKey] = shiftId,
            [CoordinateOffsetUtil.XKey] = vec.X,
            [CoordinateOffsetUtil.YKey] = vec.Y,
            [CoordinateOffsetUtil.ZKey] = vec.Z,
        };
        // The flag is written only when true, so an absent key reads as not tilted.
        if (considerRotation)
            section[InTiltedFrameKey] = true;
        json[DatumShiftSection] = section;

        mat4d_t transformUnit = new(); transformUnit.Trans = vec;
        // Tilt state is checked again because RegisterLinearization passes a flag copied from the
        // previous piece. If no Tilt entry exists now, the translation is added or replaced
        // normally, while the section keeps the copied flag.
        if (considerRotation && RotationConsidered(json))
            TransformationUtil.InsertTransformBefore(json, DatumShiftTransformSource, TransformationUtil.KindStatic, transformUnit, "Tilt");
        else
            TransformationUtil.AddOrReplaceTransform(json, DatumShiftTransformSource, TransformationUtil.KindStatic, transformUnit);
    }

    /// <summary>
    /// Copies the previous piece's shift onto this piece under the same id, with the vector
    /// recomputed and its InTiltedFrame flag reused; if there is no previous shift, nothing is
    /// written.
    /// </summary>
    private static void RegisterLinearization(JsonObject json, LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList)
    {
        // Previous is non-null here, because a true result means the id was read from it.
        if (TryGetCurrentRotation(syntaxPieceNode, ncDependencyList, out string? id, out vec3d_t activeRotation))
            WriteDatumShiftSection(json, id!, activeRotation, syntaxPieceNode.Previous!.Value.JsonObject[DatumShiftSection]?[InTiltedFrameKey]?.GetValue<bool>() == true);
    }

    /// <summary>
    /// Recovers the shift active on the previous piece, and returns false when that piece has no
    /// DatumShift section or no id.
    /// </summary>
    private static bool TryGetCurrentRotation(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, out string? id, out vec3d_t activeRotation)
    {
        JsonObject? previousTransform = syntaxPieceNode.Previous?.Value.JsonObject[DatumShiftSection]?.AsObject();
        id = previousTransform?[CoordinateOffsetUtil.IdKey]?.GetValue<string>();
        if (id == null)
        {
            activeRotation = default;
            return false;
        }
        // An id "DatumShift<n>" is resolved through the table's GetDatumShift for row n on every
        // call, rather than from the stored values, and gives zero without a table.
        if (id.StartsWith(DatumShiftSection, StringComparison.Ordinal) && int.TryParse(id.Substring(DatumShiftSection.Length), out int rowNumber))
        {
            HeidenhainDatumTable? datumTable = ncDependencyList.OfType<HeidenhainDatumTable>().FirstOrDefault();
            activeRotation = datumTable?.GetDatumShift(rowNumber) ?? vec3d_t.Zero;
        }
        else
        {
            // Any other id, including the bare direct-shift id, uses the stored X/Y/Z, with a
            // missing axis read as 0.
            activeRotation = new(SoftNcUtil.GetMachineStateDouble(previousTransform, CoordinateOffsetUtil.XKey) ?? 0,
                SoftNcUtil.GetMachineStateDouble(previousTransform, CoordinateOffsetUtil.YKey) ?? 0,
                SoftNcUtil.GetMachineStateDouble(previousTransform, CoordinateOffsetUtil.ZKey) ?? 0);
        }
        return true;
    }

    /// <summary>DL付き・DLなしの2セット入力の加算。両方なければ0。</summary>
    internal static double Dsum(double? userValue, double? dlValue, double anchor)
    {
        // Without a DL value the anchor is ignored: a plain value of 3 gives 3, and no value gives
        // 0.
        if (!dlValue.HasValue) return userValue ?? 0;
        // With a DL value the increment is added to the plain value, or to the anchor when there
        // is none: 3 with DL 5 gives 8, and anchor 10 with DL 5 gives 15.
        return (userValue ?? anchor) + dlValue.Value;
    }
}
