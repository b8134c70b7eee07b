/*
 * Fills in a program tool position for blocks whose JSON carries no Xyz. Build takes the previous
 * block's position, asks ProgramXyzUtil to resolve this block's position from it, and writes the
 * result with an origin marker only when the position actually changed.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.InspectionSyntaxs;

/// <summary>
/// xyzに値がないブロックを探し出し、変換の結果ProgramXyzの値が存在する場合は
/// そのブロックに変換結果をProgramXyzに代入します。
/// </summary>
public class ProgramXyzBackfillSyntax : ISituNcSyntax
{
    /// <summary>
    /// 本シンタックスが xyz を生成したことを示す値。
    /// </summary>
    public const string AddedByValue = "Backfill";

    // XYZ 比較用の差分閾値。浮動小数点演算の誤差を無視しながら、
    // 実際に値が変わるブロックは確実に生成対象とする。
    private const double EpsEqual = 1e-9;

    public static void Reg(XFactory? factory = null)
    {
        // Registration.
        // 2 つのタグ名で同一生成関数を登録する。
        factory ??= XFactory.Default;
        // One delegate is registered under both XName and the ProgramXyzSyntax_ name, so XML using
        // either tag builds the same syntax; the element's content is ignored.
        XFactory.XGeneratorDelegate generatorDelegate = static (d, baseDirectory, relFile,
            progress, options)
            => new ProgramXyzBackfillSyntax();
        factory.Generators.TryAdd(XName, generatorDelegate);
        factory.Generators.TryAdd(ProgramXyzSyntax_.Name, generatorDelegate);
    }
    public static string XName => StringTable.CachedString3910();
    public XElement MakeXmlSource(
        string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public ProgramXyzBackfillSyntax()
    {
    }

    public string Name => XName;

    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        var jsonObject = syntaxPieceNode.Value.JsonObject;

        // A block that already has Xyz is left untouched, so this syntax never overwrites a
        // position that is already present.
        if (SoftNcUtil.GetVec3d(jsonObject, SyntaxKey.Xyz, syntaxPieceNode.Value, ncDiagnosticProgress) != null)
            return;

        var prevVec3d = GetPrevProgramXyz(syntaxPieceNode);

        var vec3d = ProgramXyzUtil.ResolveBlockProgramXyz(syntaxPieceNode, prevVec3d);

        if (vec3d == null)
            return;

        // A resolved position equal to the previous one within EpsEqual is not written. With a
        // previous (10, 0, 5), a resolved (10, 0, 5) stores nothing, while a resolved (10, 0, 7)
        // is stored. On the first block there is no previous position, so any resolved position is
        // stored.
        if (prevVec3d != null && vec3d.Value.Equals(prevVec3d.Value, EpsEqual))
            return;

        SoftNcUtil.SetVec3d(jsonObject, SyntaxKey.Xyz, vec3d.Value);
        if (jsonObject[SyntaxKey.Xyz] is JsonObject xyzObject)
            xyzObject[ProgramXyzBackfill_.OriginKey] = ProgramXyzBackfill_.OriginValue;
    }


    /// <summary>
    /// 前回ブロック先端位置 Vpb。
    /// </summary>
    private static vec3d_t? GetPrevProgramXyz(
        LazyLinkedListNode<SyntaxPiece> piece)
    {
        var previousPiece = piece.Previous;

        if (previousPiece is null)
            return null;

        // まず前回ブロックの xyz を参照する（本来の Vpb）
        var prevXyz = SoftNcUtil.GetMachineStateVec3d(previousPiece.Value.JsonObject, SyntaxKey.Xyz);
        // If the previous Xyz is missing or entirely NaN, the position computed from the previous
        // block's transform is used instead.
        if (prevXyz is vec3d_t v && !v.IsAllNaN)
            return v;

        // フォールバック
        return ProgramXyzUtil.ComputeProgramXyzByCorrespondingTransform(previousPiece);
    }

}
