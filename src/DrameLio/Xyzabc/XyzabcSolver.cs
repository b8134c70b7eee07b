/*
 * Wraps a native XYZABC solver handle built from a machine tool's assembly, its machine, table and
 * tool anchors, and the branches behind its six axis transformers. Rebuild first checks the end
 * anchors and the role branches, then passes the native ids to the native library, either creating
 * the handle or rebuilding the existing one, and turns the returned code into `_status`,
 * `_statusMessage` and an exception. Each query method calls RequireBuilt, forwards to
 * SolverNative with the handle, then calls GC.KeepAlive(this) so the finalizer cannot delete the
 * handle while the native call is still running.
 */
namespace DrameLio.Xyzabc;

using App.Localization;
using App.Motion;
using App.Selection;
using Hi.Geom;
using TalvoVan;
using TalvoVan.Topo;
using Hi.NcMech.Xyzabc;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Native-backed XYZABC coordinate transform.
/// </summary>
public class XyzabcSolver : IMachineKinematics
{
    /// <summary>
    /// Six axis labels in the same order as the transformer array in Rebuild and the array from
    /// GetBrhs, so AxisOrder[i] names the axis whose branch is at index i.
    /// </summary>
    private static readonly string[] AxisOrder =
    {
        StringTable.CachedString1264(),
        StringTable.CachedString1265(),
        StringTable.CachedString1266(),
        StringTable.CachedString1267(),
        StringTable.CachedString1268(),
        StringTable.CachedString1269()
    };

    /// <summary>
    /// Stays zero until the first XyzabcSolverNew succeeds. Later Rebuild calls reuse it instead of
    /// allocating again.
    /// </summary>
    private nint _nativeHandle; // opaque native solver handle
    /// <summary>
    /// Every failure path in Rebuild sets this to -1 or to the native code before throwing. A
    /// handle that once built therefore stays unusable through RequireBuilt until a later Rebuild
    /// returns 0.
    /// </summary>
    private int _status; // 0 ok; -1 invalid setup; >0 solver error code
    private string? _statusMessage;
    private readonly IXyzabcMachineTool _srcDevice;

    internal nint GetNativeHandle() => _nativeHandle;

    internal bool IsReady() => _status == 0;

    internal string? GetErrorMessage() => _statusMessage;

    public XyzabcSolver(IXyzabcMachineTool srcDevice)
    {
        // Rebuild runs in the constructor, so any validation or native failure escapes it and no
        // half-built instance is returned.
        _srcDevice = srcDevice ?? throw new ArgumentNullException(nameof(srcDevice));
        Rebuild();
    }

    ~XyzabcSolver()
    {
        // Deletes only a handle that was actually created. A constructor that threw before
        // XyzabcSolverNew leaves the handle zero and nothing is freed.
        if (_nativeHandle != IntPtr.Zero)
        {
            SolverNative.XyzabcSolverDelete(_nativeHandle);
            _nativeHandle = IntPtr.Zero;
        }
    }

    public void Rebuild()
    {
        try
        {
            XyzabcUtil.RequireEndAnchors(_srcDevice);
        }
        catch (InvalidOperationException ex)
        {
            _status = -1;
            _statusMessage = ex.Message;
            throw;
        }
        var asmb = _srcDevice.GetAsmb();
        if (asmb == null)
        {
            _status = -1;
            _statusMessage = StringTable.CachedString2111();
            throw new InvalidOperationException(_statusMessage);
        }
        var machineAnchor = _srcDevice.GetAnchor();
        var table = _srcDevice.GetTableMount().GetAnchor();
        var tool = _srcDevice.GetToolMount().GetAnchor();
        try
        {
            MachiningChainUtil.RequireRoleBranchesNotErrorTerm(_srcDevice);
        }
        catch (ErrorTermRoleException ex)
        {
            _status = -1;
            _statusMessage = ex.Message;
            throw;
        }
        ITransformer[] transformers =
        {
            _srcDevice.GetTransformerX(),
            _srcDevice.GetTransformerY(),
            _srcDevice.GetTransformerZ(),
            _srcDevice.GetTransformerA(),
            _srcDevice.GetTransformerB(),
            _srcDevice.GetTransformerC()
        };
        // The Branch objects are kept, not only their ids. Case 4 passes them to CreateRoleError,
        // and they are held alive across the native call.
        var brhs = new Branch?[6];
        var brhIds = new long[6];
        for (var i = 0; i < 6; i++)
        {
            brhs[i] = ResolveBranch(transformers[i]);
            // A missing or break branch is sent as id 0.
            brhIds[i] = brhs[i]?.GetNativeId() ?? 0L;
        }

        // The spindle angle is held at zero while the native solver reads the assembly.
        var spindleTransformer = _srcDevice.GetSpindleTransformer();
        var currangle_rad = spindleTransformer?.Angle_rad ?? 0;
        // The angle is written only when it is non-zero. A null spindle transformer gives 0, so it
        // is never dereferenced.
        if (currangle_rad != 0) spindleTransformer!.Angle_rad = 0;
        int result;
        try
        {
            if (_nativeHandle == IntPtr.Zero)
            {
                _nativeHandle = SolverNative.XyzabcSolverNew(asmb.GetNativeId(), machineAnchor?.GetNativeId() ?? 0L, table.GetNativeId(), tool.GetNativeId(), brhIds, out result);
                // When creation returns a null handle, `result` is not inspected and `_status`
                // keeps its previous value.
                if (_nativeHandle == IntPtr.Zero) throw new OutOfMemoryException(StringTable.CachedString2112());
            }
            else
            {
                result = SolverNative.XyzabcSolverRebuild(_nativeHandle, asmb.GetNativeId(), machineAnchor?.GetNativeId() ?? 0L, table.GetNativeId(), tool.GetNativeId(), brhIds);
            }
        }
        finally
        {
            // The finally block restores the spindle angle even when the native call or the
            // out-of-memory check throws.
            if (currangle_rad != 0) spindleTransformer!.Angle_rad = currangle_rad;
        }
        // The native side received only ids. These calls keep the managed owners of those ids
        // reachable until the native call has returned.
        GC.KeepAlive(asmb); GC.KeepAlive(machineAnchor); GC.KeepAlive(table); GC.KeepAlive(tool);
        foreach (var brh in brhs) GC.KeepAlive(brh);
        GC.KeepAlive(this);
        // `_status` is set before the switch, so any non-zero code leaves RequireBuilt throwing
        // from here on.
        _status = result;
        switch (result)
        {
            case 0:
                _statusMessage = null;
                break;
            case 1:
                _statusMessage = Describe(StringTable.CachedText164(), StringTable.CachedText140(), table, asmb);
                throw new KeyNotFoundException(_statusMessage);
            case 2:
                _statusMessage = Describe(StringTable.CachedText165(), StringTable.CachedText142(), tool, asmb);
                throw new KeyNotFoundException(_statusMessage);
            case 3:
                _statusMessage = $"{StringTable.CachedString2113()}{GetAnchorPath(asmb, table)}{StringTable.CachedString2114()}{StringTable.CachedText150()}{GetAnchorPath(asmb, tool)}{StringTable.CachedString2115()}{asmb.Name}{StringTable.CachedString2116()}{StringTable.CachedString2117()}";
                throw new InvalidOperationException(_statusMessage);
            case 4:
                // Compares this round's axis branches with those the device still holds in its
                // assembly, so the message can name both the old and the new branch.
                var roleError = CreateRoleError(brhs, GetBrhs(_srcDevice));
                _statusMessage = roleError.Message;
                throw roleError;
            default:
                _statusMessage = $"{StringTable.CachedString2118()}{result}{StringTable.CachedText18()}";
                throw new InvalidOperationException(_statusMessage);
        }
    }

    private static string Describe(string solverKind, string anchorName, Anchor anchor, Asmb asmb) =>
        $"{StringTable.CachedString2119()}{solverKind}{StringTable.CachedString2120()}{anchorName}{StringTable.CachedString2121()}{anchor.Name ?? anchor.Guid.ToString()}{StringTable.CachedString2122()}{StringTable.CachedString2123()}{asmb.Name}{StringTable.CachedString2124()}";

    /// <summary>输出 brh role ErrorTerm 一致性 exception。<paramref name="wantBrhs"/> 本轮求值表，
    /// <paramref name="prior"/> 是上一轮的逐轴 brh 表。</summary>
    internal static InvalidOperationException CreateRoleError(Branch?[] wantBrhs, Branch?[]? prior)
    {
        // Picks the first axis whose branch is an error term. When there is none, a generic
        // exception is returned rather than the role exception.
        int axisIdx = Array.FindIndex(wantBrhs, brh => brh is { IsErrorTerm: true });
        if (axisIdx < 0) return new InvalidOperationException(StringTable.CachedString2125());

        var want = wantBrhs[axisIdx]!;
        var had = prior is not null ? prior[axisIdx] : null;
        // The short form is used when there was no earlier branch, it was a break, or it has the
        // same native id. For example, B (index 4) wanting a branch with id 17 where the earlier
        // one had id 12 takes the two-branch message below.
        if (had == null || had.IsBreak || had.GetNativeId() == want.GetNativeId())
        {
            return new ErrorTermRoleException(AxisOrder[axisIdx], want);
        }
        string wantStr = ErrorTermRoleException.GetBranchName(want);
        string hadStr = ErrorTermRoleException.GetBranchName(had);
        string axis = AxisOrder[axisIdx];
        Branch wantBranch = want;
        Branch originalBranch = had;
        string message = $"{StringTable.CachedString2126()}{AxisOrder[axisIdx]}{StringTable.CachedString2127()}{wantStr}{StringTable.CachedString2128()}{StringTable.CachedString2129()}{hadStr}{StringTable.CachedString2130()}";
        string hint = $"{StringTable.CachedString2131()}{StringTable.CachedString2132()}{hadStr}{StringTable.CachedString2133()}{wantStr}{StringTable.CachedString2134()}";
        return new ErrorTermRoleException(axis, wantBranch, originalBranch, $"{message}{hint}");
    }

    /// <summary>逐轴仍存在于 asmb 中的 brh 表；<paramref name="srcDevice"/> 不是 <see cref="GeneralXyzabcMachineTool"/> 时返回 null。</summary>
    private static Branch?[]? GetBrhs(IXyzabcMachineTool srcDevice)
    {
        if (srcDevice is not GeneralXyzabcMachineTool gen) return null;
        // A null Asmb gives an empty set, so every axis then comes back null.
        var existingIds = gen.Asmb?.InnerBranches().Select(b => b.GetNativeId()).ToHashSet() ?? [];
        // A branch the device still references but that is no longer in the assembly counts as
        // absent.
        Branch? YieldExistingBrh(Branch? brh) => brh is not null && existingIds.Contains(brh.GetNativeId()) ? brh : null;
        return [YieldExistingBrh(gen.AxisX), YieldExistingBrh(gen.AxisY), YieldExistingBrh(gen.AxisZ), YieldExistingBrh(gen.AxisA), YieldExistingBrh(gen.AxisB), YieldExistingBrh(gen.AxisC)];
    }

    private static string GetAnchorPath(Asmb asmb, Anchor anchor) =>
        asmb.GetPath(anchor) ?? anchor.Name ?? anchor.Guid.ToString();

    private static Branch? ResolveBranch(ITransformer? transform)
    {
        var brh = TransformerCodec.GetDirectBranch(transform);
        // Break branches are treated like missing ones, which gives native id 0 in Rebuild.
        return brh is { IsBreak: false } ? brh : null;
    }

    private void RequireBuilt()
    {
        // Guards every query, so none of them reaches native code with a handle that was never
        // built or failed its last rebuild.
        if (_status != 0) throw new InvalidOperationException($"{StringTable.CachedString2135()}{_statusMessage}{StringTable.CachedString2136()}");
    }

    /// <summary>
    /// Converts the A/B/C travel into native travel limits, or null when no limit is applied.
    /// 将 A/B/C 行程转为原生行程限制；none 或无限位时返回 null。
    /// </summary>
    private static SolverNative.AxisLimits[]? WrapTravel(AbcTravel? abcTravel)
    {
        // Returns a single-element array when a limit exists. Null travel and a travel without
        // limits both pass null, so the travel overloads then act like the overloads without
        // travel.
        if (abcTravel == null || !abcTravel.HasAnyLimit) return null;
        return new[] { abcTravel.ToNative() };
    }

    public bool SetPn(dvec3d_t pn, out dvec3d_t mc)
    {
        RequireBuilt();
        var success = SolverNative.XyzabcSolverSetPn(_nativeHandle, in pn, out mc);
        GC.KeepAlive(this);
        // The native call returns an int, and any non-zero value counts as success.
        return success != 0;
    }

    public dvec3d_t McToPn(dvec3d_t mc)
    {
        RequireBuilt();
        SolverNative.XyzabcSolverMcToPn(_nativeHandle, in mc, out var np);
        GC.KeepAlive(this);
        return np;
    }

    public mat4d_t McToMat(dvec3d_t mc)
    {
        RequireBuilt();
        SolverNative.XyzabcSolverMcToMat(_nativeHandle, in mc, out var mat);
        GC.KeepAlive(this);
        return mat;
    }

    public bool PnToMc(dvec3d_t np, out dvec3d_t mcXyzabc_rad)
    {
        RequireBuilt();
        var success = SolverNative.XyzabcSolverPnToMc(_nativeHandle, in np, out mcXyzabc_rad);
        GC.KeepAlive(this);
        return success != 0;
    }

    public bool IsAxisAExisted() => IsRotaryJointBranchExisted(0);

    public bool IsAxisBExisted() => IsRotaryJointBranchExisted(1);

    public bool IsAxisCExisted() => IsRotaryJointBranchExisted(2);

    /// <summary>
    /// Native joint index 0, 1 and 2 stand for A, B and C, matching the three public wrappers
    /// above.
    /// </summary>
    private bool IsRotaryJointBranchExisted(int jointIdx)
    {
        RequireBuilt();
        var isExist = SolverNative.XyzabcSolverIsAxisExisted(_nativeHandle, jointIdx);
        GC.KeepAlive(this);
        return isExist != 0;
    }

    /// <inheritdoc cref="IMachineKinematics.OrientationToMcAbc(mat4d_t, out vec3d_t)"/>
    public bool OrientationToMcAbc(mat4d_t tiltMat, out vec3d_t mcAbc_rad) => OrientationToMcAbc(tiltMat, null, out mcAbc_rad);
    /// <inheritdoc cref="IMachineKinematics.OrientationToMcAbc(vec3d_t, out vec3d_t)"/>
    public bool OrientationToMcAbc(vec3d_t toolAxialNormal, out vec3d_t mcAbc_rad) => OrientationToMcAbc(toolAxialNormal, null, out mcAbc_rad);

    /// <summary>带行程的姿态求解（<paramref name="travel"/> 为 null 或无限位即等同于无行程入口）；详细语义见接口
    /// <see cref="IMachineKinematics.OrientationToMcAbc(mat4d_t, AbcTravel?, out vec3d_t)"/>。
    /// </summary>
    public bool OrientationToMcAbc(mat4d_t tiltMat, AbcTravel? travel, out vec3d_t mcAbc_rad)
    {
        RequireBuilt();
        // `mcAbc_rad` is written by the native call even when it reports failure, so callers
        // should read it only when this returns true.
        var success = SolverNative.XyzabcSolverOrientationToMcAbcByTilt(_nativeHandle, in tiltMat, WrapTravel(travel), out mcAbc_rad);
        GC.KeepAlive(this);
        return success != 0;
    }

    /// <inheritdoc cref="OrientationToMcAbc(mat4d_t, AbcTravel?, out vec3d_t)"/>
    public bool OrientationToMcAbc(vec3d_t toolAxialNormal, AbcTravel? travel, out vec3d_t mcAbc_rad)
    {
        RequireBuilt();
        var success = SolverNative.XyzabcSolverOrientationToMcAbcByNormal(_nativeHandle, in toolAxialNormal, WrapTravel(travel), out mcAbc_rad);
        GC.KeepAlive(this);
        return success != 0;
    }

    public mat4d_t McAbcToMat(vec3d_t mcAbc_rad)
    {
        RequireBuilt();
        SolverNative.XyzabcSolverMcAbcToMat(_nativeHandle, in mcAbc_rad, out var mat);
        GC.KeepAlive(this);
        return mat;
    }
}
