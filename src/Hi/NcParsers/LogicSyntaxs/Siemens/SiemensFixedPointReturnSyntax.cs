/*
 * Rewrites a syntax piece's JSON when its must-pass section holds a fixed-point return request
 * under one of two mode keys. Build checks each mode in turn. For each mode present, it takes the
 * first home configuration from the dependencies and hands both to ApplyModeParameters. That
 * method consumes the mode entry and resolves axis positions through FixedPointContext, which
 * tries the machine data table first and falls back to the home config. It then writes machine and
 * workpiece coordinates into the piece and finally tags the piece with a soft object naming the
 * mode.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Siemens;
using Hi.NcParsers.Syntaxs;
using System;

namespace Hi.NcParsers.LogicSyntaxs.Siemens;

/// <summary>
/// 定点回零
/// </summary>
public class SiemensFixedPointReturnSyntax : ISituNcSyntax
{
    /// <summary>
    /// Translation axes; if any of them is present in the mode parameters, a translated return
    /// point is computed.
    /// </summary>
    private static readonly string[] _axes = [Identifiers.X, Identifiers.Y, Identifiers.Z];
    /// <summary>
    /// Candidate home axes; only those that the machine axis config reports as rotary, and whose
    /// position resolves, are written.
    /// </summary>
    private static readonly string[] _transformableHomeAxes = [Identifiers.E1, Identifiers.G1, Identifiers.B1];
    /// <summary>
    /// Spindle names, matched case-insensitively against free parameters; the entry from this array
    /// is returned, so the result always has this spelling.
    /// </summary>
    private static readonly string[] _spindleAxes = [Identifiers.S, Identifiers.S1];

    public static void Reg(XFactory factory = null!)
    {
        // A null argument falls back to the default factory; TryAdd keeps any generator already
        // registered under this name.
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (ele, _, _, _, _) => new SiemensFixedPointReturnSyntax());
    }

    public static string XName => Identifiers.SiemensFixedPointReturnSyntax;

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public SiemensFixedPointReturnSyntax() { }

    public SiemensFixedPointReturnSyntax(XElement src) { }

    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        var jo = syntaxPieceNode.Value.JsonObject;
        // Pieces without a must-pass object are left untouched.
        if (jo[Identifiers.MustPass]?.AsObject() is not { } mustPass) return;
        foreach (var mode in _modeCandidates)
        {
            if (mustPass[mode] is not JsonObject modeParams) continue;
            var homeConfig = ncDependencyList.OfType<IHomeMcConfig>().FirstOrDefault();
            // A missing home config ends the whole loop, so a later mode is skipped as well, not
            // just the current one.
            if (homeConfig is null) return;
            ApplyModeParameters(jo, mustPass, mode, modeParams, homeConfig, syntaxPieceNode, ncDependencyList, ncDiagnosticProgress);
        }
    }

    private void ApplyModeParameters(
        JsonObject pieceJo,
        JsonObject mustPass,
        string mode,
        JsonObject modeParams,
        IHomeMcConfig homeConfig,
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        FixedPointContext mpa = new()
        {
            AxisObject = modeParams,
            HomeConfig = homeConfig,
        };

        var hasX = modeParams[Identifiers.X] is not null;
        var hasY = modeParams[Identifiers.Y] is not null;
        var hasZ = modeParams[Identifiers.Z] is not null;
        var hasTranslation = hasX || hasY || hasZ;

        var homeAxisKeys = _transformableHomeAxes.Where(mpa.HasKey).ToList();

        // Only the data-table mode consults the machine data table; for the other mode, every
        // position comes from the home config alone.
        mpa.MachineDataTable = mode == Identifiers.SiemensMachineDataTable
            ? ncDependencyList.OfType<SiemensMachineDataTable>().FirstOrDefault()
            : null;

        // A spindle position under the data-table mode only raises a warning; the rest of the
        // request is still processed.
        if (mode == Identifiers.SiemensMachineDataTable && modeParams[Identifiers.SpindlePosition] is not null)
        {
            ncDiagnosticProgress?.UnsupportedWarning(syntaxPieceNode.Value,
                Identifiers.SupportError,
                Identifiers.SiemensFixedPointReturnSyntaxSpindleNotSupported);
        }

        // The mode entry is removed before any validation, so even a rejected request is consumed;
        // pruning then drops containers that became empty.
        mustPass.Remove(mode);
        SoftNcUtil.PruneEmptyEntries(pieceJo);

        if (!hasTranslation && homeAxisKeys.Count == 0)
        {
            ncDiagnosticProgress?.ValidationWarningFmt(syntaxPieceNode.Value,
                Identifiers.ParametersError,
                $"{mode} contains no translation or transformable home rotary axis, home_axes ignored");
            return;
        }

        var modified = false;

        if (homeAxisKeys.Count > 0)
        {
            var machineAxisConfig = ncDependencyList.OfType<IMachineAxisConfig>().FirstOrDefault();
            // Example: if E1 and B1 are given and only B1 is rotary with a known position, B1 is
            // written and E1 is reported below and otherwise dropped.
            var removeKeys = homeAxisKeys
                .Where(k => machineAxisConfig?.IsRotaryAxis(k) == true && mpa.GetPosition(k) is not null)
                .ToList();

            if (removeKeys.Count < homeAxisKeys.Count)
            {
                ncDiagnosticProgress?.ValidationErrorFmt(syntaxPieceNode.Value, Identifiers.SemanticError,
                     $"{mode} contains not rotary axis you can NOT remove, removing is: {string.Join(", ", homeAxisKeys.Except(removeKeys))}");
            }

            if (removeKeys.Count > 0)
            {
                // Reuses an existing home coordinate object so entries already on the piece are
                // kept.
                var homeAxesObj = pieceJo[Identifiers.HomePositionCoordinate]?.AsObject();
                if (homeAxesObj is null)
                {
                    homeAxesObj = new JsonObject();
                    pieceJo[Identifiers.HomePositionCoordinate] = homeAxesObj;
                }
                foreach (var key in removeKeys)
                    homeAxesObj[key] = mpa.GetPosition(key);

                modified = true;
            }
        }

        if (hasTranslation)
        {
            // 先获取/设点当前机床坐标系坐标并写入
            var previousMc = ProgramXyzUtil.FindPreviousMc(syntaxPieceNode) ?? vec3d_t.Zero; //默认是0'点
            // Axes that were not requested keep the previous machine position. For example, with X
            // requested at home position 100 and a previous position of (5,6,7), the result is
            // (100,6,7). A requested axis with no resolvable position becomes 0.
            var mcPosv3 = new vec3d_t(
                hasX ? mpa.GetPosition(Identifiers.X) ?? 0 : previousMc.X,
                hasY ? mpa.GetPosition(Identifiers.Y) ?? 0 : previousMc.Y,
                hasZ ? mpa.GetPosition(Identifiers.Z) ?? 0 : previousMc.Z
            );
            SoftNcUtil.SetVec3d(pieceJo, Identifiers.HomePositionCoordinate, mcPosv3);

            // 当前变换矩阵可以将工件坐标系点变换为机床坐标系点
            var tMat = TransformationUtil.GetComposedTransform(pieceJo);
            // 当前机床坐标系定点的工件坐标系点 = 点的机床坐标系 * 变换矩阵的逆
            var wcPosV3 = mcPosv3 * tMat.GetInverse();
            // 记录变换前的工件坐标系定点
            SoftNcUtil.SetVec3d(pieceJo, Identifiers.MsgInPlace, wcPosV3);
            modified = true;
        }

        // Reached when only non-rotary home axes were given; no spindle or soft tag is added in
        // that case.
        if (!modified)
        {
            return;
        }

        // The spindle is looked up among the free parameters that remain in must-pass after the
        // mode entry has been removed.
        var spindleKey = FindSpindleKey(mustPass);
        if (spindleKey is not null)
        {
            pieceJo[Identifiers.SpindlePosition] = new JsonObject
            {
                [Identifiers.Axis] = spindleKey,
            };
            // Removing the flag prevents a later syntax from handling the same spindle word again.
            SoftNcUtil.RemoveFlagFromArray(mustPass, spindleKey);
            SoftNcUtil.PruneEmptyEntries(pieceJo);
        }

        // Replaces any existing soft entry and records which mode produced this return.
        pieceJo[Identifiers.soft] = new JsonObject
        {
            [Identifiers.And] = Identifiers.Val1,
            [Identifiers.b_is_parse_syntax] = true,
            [Identifiers.Axis] = mode,
        };
    }

    /// <summary>
    /// Returns the first free-parameter string that equals a spindle name, or null when the array
    /// is absent or has no match.
    /// </summary>
    private static string? FindSpindleKey(JsonObject jo)
    {
        var arr = jo?[Identifiers.FreeParameters] as JsonArray;
        if (arr is null) return null;
        foreach (var node in arr)
        {
            var text = node?.GetValue<string>();
            if (text is null) continue;
            foreach (var s in _spindleAxes)
                if (text.Equals(s, StringComparison.OrdinalIgnoreCase)) return s;
        }
        return null;
    }

    /// <summary>
    /// Both modes can be handled for one piece, in this order.
    /// </summary>
    private static readonly string[] _modeCandidates = [Identifiers.MachineAxisConfig, Identifiers.SiemensMachineDataTable];

    /// <summary>
    /// Per-request state: the mode parameters, an optional data table and the home config used as
    /// fallback.
    /// </summary>
    private sealed class FixedPointContext
    {
        public JsonObject AxisObject = null!;
        public SiemensMachineDataTable? MachineDataTable;
        public IHomeMcConfig HomeConfig = null!;

        public bool HasKey(string key)
        {
            return AxisObject[key] is not null;
        }

        /// <summary>
        /// Falls back to the home config when there is no table or the table returns null for the
        /// key.
        /// </summary>
        public double? GetPosition(string key)
        {
            var coord = MachineDataTable?.GetFixPointPosition(key);
            return coord ?? HomeConfig.GetHomePosition(key);
        }
    }
}
