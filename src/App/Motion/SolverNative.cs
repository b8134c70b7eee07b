/*
 * Declares the entry points into core.dll for a native XYZABC machine solver. The solver is
 * created from pointer-sized arguments and rebuilt or deleted through the handle returned by New,
 * and that handle is the first argument of every other entry point. Those entry points report
 * status, check whether an axis exists, convert machine coordinates to points or matrices, map
 * points back to machine coordinates, and solve A/B/C angles from a tilt matrix or a tool-axis
 * normal under optional travel limits. The static constructor checks that AxisLimits matches the
 * native struct size before any call.
 */
using Hi.Geom;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.Motion;

/// <summary>
/// XYZABC 机械的坐标原型函数声明。
/// </summary>
internal static class SolverNative
{
    /// <summary>
    /// 和 C# 对齐的 A/B/C 轴行程限制原生结构。
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AxisLimits
    {
        /// <summary>
        /// Sequential layout means the field order is the memory order, so the three negative
        /// limits must stay ahead of the three positive limits.
        /// </summary>
        public double NegativeA;
        public double NegativeB;
        public double NegativeC;
        public double PositiveA;
        public double PositiveB;
        public double PositiveC;
    }

    /// <summary>
    /// Returns the native handle and reports failure through error; the long arguments pass
    /// pointers as 64-bit integers, and the datum array may be null.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "xyzabc_solver__new")]
    internal static extern IntPtr XyzabcSolverNew(
        long ptr_to_4del,
        long ptr_to_3prismatic,
        long ptr_to_monotone_nc,
        long ptr_to_monotone_pc,
        long[]? ptr_to_monotone_datums,
        out int error);

    [DllImport("core.dll", EntryPoint = "xyzabc_solver__delete")]
    internal static extern void XyzabcSolverDelete(IntPtr resource);

    /// <summary>
    /// Takes the same inputs as New but reuses an existing handle, and reports its result as an int
    /// code instead of an out parameter.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "xyzabc_solver__rebuild")]
    internal static extern int XyzabcSolverRebuild(
        IntPtr resource,
        long ptr_to_4del,
        long ptr_to_3prismatic,
        long ptr_to_monotone_nc,
        long ptr_to_monotone_pc,
        long[]? ptr_to_monotone_datums);

    [DllImport("core.dll", EntryPoint = "xyzabc_solver__status")]
    internal static extern int XyzabcSolverStatus(IntPtr resource);

    [DllImport("core.dll", EntryPoint = "xyzabc_solver__is_axis_existed")]
    internal static extern int XyzabcSolverIsAxisExisted(IntPtr resource, int i);

    [DllImport("core.dll", EntryPoint = "xyzabc_solver__mc_to_pn")]
    internal static extern void XyzabcSolverMcToPn(IntPtr resource, in dvec3d_t mc, out dvec3d_t result);

    [DllImport("core.dll", EntryPoint = "xyzabc_solver__mc_to_mat")]
    internal static extern void XyzabcSolverMcToMat(IntPtr resource, in dvec3d_t mc, out mat4d_t result);

    [DllImport("core.dll", EntryPoint = "xyzabc_solver__mc_abc_to_mat")]
    internal static extern void XyzabcSolverMcAbcToMat(IntPtr resource, in vec3d_t mc_abc_rad, out mat4d_t result);

    [DllImport("core.dll", EntryPoint = "xyzabc_solver__set_pn")]
    internal static extern int XyzabcSolverSetPn(IntPtr resource, in dvec3d_t np, out dvec3d_t mc);

    [DllImport("core.dll", EntryPoint = "xyzabc_solver__pn_to_mc")]
    internal static extern int XyzabcSolverPnToMc(IntPtr resource, in dvec3d_t np, out dvec3d_t mc);

    /// <summary>
    /// The travels array is marshalled as a block of AxisLimits structs; AbcTravel.ToNative builds
    /// each element, and null passes no limits.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "xyzabc_solver__orientation_to_mc_abc_by_tilt")]
    internal static extern int XyzabcSolverOrientationToMcAbcByTilt(IntPtr resource, in mat4d_t tilt_mat, AxisLimits[]? travels, out vec3d_t orientation);

    [DllImport("core.dll", EntryPoint = "xyzabc_solver__orientation_to_mc_abc_by_normal")]
    internal static extern int XyzabcSolverOrientationToMcAbcByNormal(IntPtr resource, in vec3d_t tool_axial_normal, AxisLimits[]? travels, out vec3d_t orientation);

    static SolverNative()
    {
        // Six doubles of 8 bytes give 48; any other size means the managed layout has drifted, so
        // the type initializer throws and the class cannot be used.
        if (Unsafe.SizeOf<AxisLimits>() != 48)
            throw new InvalidOperationException("AbcTravelNative 的托管内存布局与原生端不一致。");
    }
}
