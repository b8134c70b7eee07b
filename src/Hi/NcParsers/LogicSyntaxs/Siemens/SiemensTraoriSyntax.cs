/*
 * Tracks a G96Flag state across blocks and builds a tool-tip transform for blocks in that state.
 * Build strips the G96Flag and G154Flag markers from Words and reads the Transform state of this
 * block and the previous one. It then enters or keeps the G96Flag state, saving the replaced Em in
 * PriorTerm, or rolls back to that saved state. While the state holds, the tool length offset
 * stored in Transform is combined with the resolved ABC endpoint through IMachineKinematics into a
 * matrix stored under the block's transform entry. A reset edge reached while in that state is
 * handled like G154Flag.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using DrameLio.Xyzabc;

namespace Hi.NcParsers.LogicSyntaxs.Siemens;

public class SiemensTraoriSyntax : ISituNcSyntax
{
    public const string PriorTermKey = "PriorTerm";

    /// <summary>
    /// Registers a generator under XName with TryAdd, so an existing registration for that name is
    /// kept; the generator ignores its element.
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;

        factory.Generators.TryAdd(
            XName,
            (e, ns, baseUri, progress, option)
                => new SiemensTraoriSyntax());
    }

    public static string XName => XConstants.Term.SiemensTraori;

    public XElement MakeXmlSource(
        string baseDirectory,
        string relFile,
        bool exhibitionOnly)
        => new(XName);

    public SiemensTraoriSyntax()
    {
    }

    public SiemensTraoriSyntax(XElement src)
    {
    }

    public string Name => XName;

    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var program = syntaxPieceNode.Value.JsonObject;

        // ---------------------------------------------------------------
        // G96 と G154 のフラグを JSON から事前に取り出しておく
        // ---------------------------------------------------------------

        var synMg = program[XConstants.Term.Words]?.AsObject();

        // Both markers are read before either is removed, so a block holding both is treated as a
        // G96Flag block and the rollback below is skipped.
        bool forerunMark
            = synMg is null
                ? false
                : SoftNcUtil.HasFlagInArray(
                    synMg,
                    XConstants.Value.G96Flag);

        bool g154Mark
            = synMg is null
                ? false
                : SoftNcUtil.HasFlagInArray(
                    synMg,
                    XConstants.Value.G154Flag);

        if (forerunMark)
        {
            SoftNcUtil.RemoveFlagFromArray(
                synMg!,
                XConstants.Value.G96Flag);
        }

        if (g154Mark)
        {
            SoftNcUtil.RemoveFlagFromArray(
                synMg!,
                XConstants.Value.G154Flag);
        }

        // Pruning runs only when a marker was actually removed.
        if (forerunMark || g154Mark)
        {
            SoftNcUtil.PruneEmptyEntries(program);
        }

        // ---------------------------------------------------------------
        // 直前文と現文の Transform 状態を JSON から取り出す
        // ---------------------------------------------------------------

        var prevState
            = GetTransformStateJson(
                syntaxPieceNode.Previous?.Value.JsonObject);

        var curState
            = GetTransformStateJson(program);

        // True when the previous block ended in the G96Flag state.
        bool hasPrevForerun
            = prevState?.Em == XConstants.Value.G96Flag;

        // リセット時は G154 と同様に扱う
        if (hasPrevForerun && !forerunMark && ProgramEndSyntax.IsResetEdge(syntaxPieceNode))
        {
            g154Mark = true;
        }

        // ---------------------------------------------------------------
        // G154：G96 以前の状態へ戻す
        // ---------------------------------------------------------------

        if (g154Mark && !forerunMark)
        {
            // Rollback needs a G96Flag state on this block or the previous one; otherwise G154Flag
            // changes nothing.
            if (!hasPrevForerun
                && curState?.Em != XConstants.Value.G96Flag)
            {
                return;
            }

            // This block's own state is preferred when it is G96Flag; otherwise hasPrevForerun
            // must be true, so prevState is non-null.
            var rollbackState
                = curState?.Em == XConstants.Value.G96Flag
                    ? curState.Value
                    : prevState!.Value;

            // The restored Em is the saved PriorEm, or HWord when none was saved, and the offset
            // and tool number are kept; e.g. PriorEm null, Z=25, D=2 becomes Em=HWord, Z=25, D=2
            // with no PriorTerm.
            AppendTransformState(
                program,
                rollbackState.PriorEm ?? XConstants.Term.HWord,
                rollbackState.ToolLengthOffset,
                rollbackState.ToolNumber,
                null);

            ToolHeightOffsetSyntax.ApplyHeightCompensation(
                program,
                rollbackState.ToolLengthOffset);

            return;
        }

        // ---------------------------------------------------------------
        // G96：状態を記録し、元の状態名を PriorTerm に保持する
        // ---------------------------------------------------------------

        if (forerunMark)
        {
            // This block's state is preferred over the previous one; with neither, the state
            // starts with offset 0, tool 0 and no PriorTerm.
            var baseState = curState ?? prevState;

            // Re-entering from a G96Flag state keeps its saved PriorEm, so repeated G96Flag blocks
            // never store G96Flag as their own prior.
            string? priorEm
                = baseState?.Em == XConstants.Value.G96Flag
                    ? baseState.Value.PriorEm
                    : baseState?.Em;

            AppendTransformState(
                program,
                XConstants.Value.G96Flag,
                baseState?.ToolLengthOffset ?? 0.0,
                baseState?.ToolNumber ?? 0,
                priorEm);
        }
        else if (hasPrevForerun)
        {
            // An HWord state on this block, as SiemensToolOffsetSyntax.Build writes, updates the
            // offset and tool number but stays in G96Flag with the previous PriorEm.
            if (curState is not null
                && curState.Value.Em == XConstants.Term.HWord)
            {
                AppendTransformState(
                    program,
                    XConstants.Value.G96Flag,
                    curState.Value.ToolLengthOffset,
                    curState.Value.ToolNumber,
                    prevState!.Value.PriorEm);
            }
            else if (curState is null)
            {
                // A block with no state inherits the previous G96Flag state unchanged.
                AppendTransformState(
                    program,
                    XConstants.Value.G96Flag,
                    prevState!.Value.ToolLengthOffset,
                    prevState.Value.ToolNumber,
                    prevState.Value.PriorEm);
            }
            else
            {
                // Any other state on this block ends G96Flag handling without building a
                // transform.
                return;
            }
        }
        else
        {
            return;
        }

        // ---------------------------------------------------------------
        // 工具長と機械 abc 姿勢から工具先端 transform を作成する
        // ---------------------------------------------------------------

        double toolLengthOffset
            = program[XConstants.Term.TransformName]?.AsObject()?
                [XConstants.Term.TransformZ]?.GetValue<double>() ?? 0.0;

        // The offset used below is the Z just written into Transform by one of the branches above.
        var axisConfig
            = ncDependencyList.OfType<IMachineAxisConfig>()
                .FirstOrDefault();

        // abcChanged only selects which transform name is used.
        bool abcChanged
            = ProgramXyzUtil.DidAbcChange(
                syntaxPieceNode,
                axisConfig);

        IMachineKinematics? mk
            = ncDependencyList.OfType<IMachineKinematics>()
                .FirstOrDefault();

        var endpointAbc
            = PivotTransformUtil.ResolveEndpointAbc(
                syntaxPieceNode,
                axisConfig);

        // Without IMachineKinematics the matrix is a plain translation of the offset along +Z, and
        // the ABC endpoint is ignored.
        mat4d_t toolHeightMat
            = mk is not null
            ? TransformationUtil.MakeToolHeightMat(mk, endpointAbc, toolLengthOffset)
            : new mat4d_t { Trans = vec3d_t.UnitZ * toolLengthOffset };

        string transformName
            = abcChanged
                ? XConstants.Term.TraoriAbcChangeTransform
                : XConstants.Term.TraoriTransform;

        // The matrix is added, or replaces one of the same name, under TransformName on this
        // block.
        TransformationUtil.AddOrReplaceTransform(
            program,
            XConstants.Term.TransformName,
            transformName,
            toolHeightMat);
    }

    /// <summary>
    /// 文の JSON から transform 状態情報を取り出す。
    /// 状態情報が存在しない場合は null を返す。
    /// </summary>
    private static (string Em, double ToolLengthOffset, int ToolNumber, string? PriorEm)? GetTransformStateJson(
        JsonObject? jsonObject)
    {
        var tfState = jsonObject?[XConstants.Term.TransformName]?.AsObject();

        // Em decides whether a state exists; missing Z and D read as 0, and missing PriorTerm as
        // null.
        var emName = tfState?[XConstants.Term.TransformEm]?.GetValue<string>();

        if (emName is null)
        {
            return null;
        }

        return (
            emName,
            tfState![XConstants.Term.TransformZ]?.GetValue<double>() ?? 0.0,
            tfState[XConstants.Term.TransformD]?.GetValue<int>() ?? 0,
            tfState[XConstants.Term.PriorTerm]?.GetValue<string>());
    }

    /// <summary>
    /// Replaces the block's whole Transform object, so earlier keys on it are lost; PriorTerm is
    /// written only when a previous symbol is given.
    /// </summary>
    private static void AppendTransformState(
        JsonObject program,
        string symbol,
        double heightOffset,
        int toolNumber,
        string? previousSymbol)
    {
        var transformState
            = new JsonObject
            {
                [XConstants.Term.TransformZ] = heightOffset,
                [XConstants.Term.TransformEm] = symbol,
                [XConstants.Term.TransformD] = toolNumber,
            };

        if (previousSymbol is not null)
        {
            transformState[XConstants.Term.PriorTerm] = previousSymbol;
        }

        program[XConstants.Term.TransformName] = transformState;
    }
}
