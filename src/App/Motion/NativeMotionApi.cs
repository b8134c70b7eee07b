/*
 * Declares P/Invoke bindings into core.dll for motion geometry, per-step spindle and feed
 * quantities, matrix interpolation and two stateful native valve objects addressed by nint
 * handles. It also provides two wrappers that turn a count-then-fill buffer protocol into managed
 * arrays. Vectors and matrices cross the boundary by reference through in and out parameters, and
 * scalars go by value. A valve handle comes from a __new entry, is the first argument to every
 * other entry of that valve, and ends with the matching __delete.
 */
using System.Runtime.InteropServices;
using Hi.Geom;

namespace App.Motion;

/// <summary>
/// Each binding is resolved by its explicit EntryPoint string, so renaming a managed method is
/// harmless. Changing an EntryPoint or a parameter list must match the native export exactly,
/// because a mismatch only shows up at call time.
/// </summary>
internal static class NativeMotionApi
{
    /// <summary>
    /// The int results of the is_ queries are raw native values and nothing here converts them to
    /// bool, so callers compare against zero, as ClMachiningValve does with its own int results.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "motion_util__is_mc_linear")]
    internal static extern int MotionUtilIsMcLinear(in dvec3d_t mc0, in dvec3d_t mc1, in dvec3d_t mc2, double p3);
    [DllImport("core.dll", EntryPoint = "motion_util__get_linear_ratio")]
    internal static extern double MotionUtilGetLinearRatio(in vec3d_t v0, in vec3d_t v1, in vec3d_t v2);
    [DllImport("core.dll", EntryPoint = "motion_util__is_translation_or_identity")]
    internal static extern int MotionUtilIsTranslationOrIdentity(in mat4d_t m_a, in mat4d_t m_b);
    [DllImport("core.dll", EntryPoint = "motion_util__is_linear")]
    internal static extern int MotionUtilIsLinear(in mat4d_t m0, in mat4d_t m1, in mat4d_t m2);
    /// <summary>
    /// Arguments marked in are passed as pointers to the caller's struct, and outputs marked out
    /// are written by the native side, so the caller need not initialize them.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "motion_util__interpolation")]
    internal static extern void MotionUtilInterpolation(in mat4d_t m0, in mat4d_t m1, double p2, out mat4d_t p3);
    [DllImport("core.dll", EntryPoint = "motion_util__compose")]
    internal static extern void MotionUtilCompose(in mat4d_t first, in mat4d_t second, out mat4d_t p2);
    /// <summary>
    /// These two entries take an array and an int that the wrappers set to the array length, and
    /// they return an int. [Out] makes the marshaller copy the elements written natively back into
    /// the managed array.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "motion_util__interpolate_cl_mat")]
    internal static extern int MotionUtilInterpolateClMat(in mat4d_t cl_mat0, in dvec3d_t target_cl, [Out] mat4d_t[] p2, int p3);
    [DllImport("core.dll", EntryPoint = "motion_util__interpolate_cl_rot_mat_by_cl_normal")]
    internal static extern int MotionUtilInterpolateClRotMatByClNormal(in mat4d_t cl_mat0, in vec3d_t target_cl_normal, [Out] mat4d_t[] p2, int p3);
    [DllImport("core.dll", EntryPoint = "milling_motion_util__get_minimum_orientation_mat4d")]
    internal static extern void MillingMotionUtilGetMinimumOrientationMat4d(in dvec3d_t cl, out mat4d_t p1);
    [DllImport("core.dll", EntryPoint = "milling_motion_util__get_minimum_orientation_mat4d_by_pre")]
    internal static extern void MillingMotionUtilGetMinimumOrientationMat4dByPre(in dvec3d_t cl, in mat4d_t pre_mat, out mat4d_t p2);
    [DllImport("core.dll", EntryPoint = "milling_motion_util__get_direction_orthogonal_axis_angle")]
    internal static extern void MillingMotionUtilGetDirectionOrthogonalAxisAngle(in mat4d_t m, in vec3d_t direction, out OrthogonalAxisAngle p2);
    [DllImport("core.dll", EntryPoint = "milling_motion_util__get_cdn_transform_from_workpiece_geom_to_tool_running")]
    internal static extern void MillingMotionUtilGetCdnTransformFromWorkpieceGeomToToolRunning(in mat4d_t pre, in mat4d_t cur, out mat4d_t p2);
    [DllImport("core.dll", EntryPoint = "milling_motion_util__get_tooth_seq_on_tool_running_coordinate")]
    internal static extern void MillingMotionUtilGetToothSeqOnToolRunningCoordinate(in mat4d_t tr_pre, in mat4d_t tr_cur, double p2, out mat4d_t p3, out mat4d_t p4);
    [DllImport("core.dll", EntryPoint = "milling_motion_util__get_moving_direction_orthogonal_mat4d_seq")]
    internal static extern void MillingMotionUtilGetMovingDirectionOrthogonalMat4dSeq(in mat4d_t pre, in mat4d_t cur, out mat4d_t p2, out mat4d_t p3);
    /// <summary>
    /// The motion_step scalar helpers take and return only blittable values by value. Nothing here
    /// names their p-parameters, so the argument order and the int, long and double types must
    /// match the native signature exactly.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "motion_step__passed_spindle_angle_rad")]
    internal static extern double MotionStepPassedSpindleAngleRad(int p0, double p1, long p2);
    [DllImport("core.dll", EntryPoint = "motion_step__end_spindle_angle_rad")]
    internal static extern double MotionStepEndSpindleAngleRad(double p0, int p1, double p2, long p3);
    [DllImport("core.dll", EntryPoint = "motion_step__feed_per_cycle_mm")]
    internal static extern double MotionStepFeedPerCycleMm(double p0, double p1);
    [DllImport("core.dll", EntryPoint = "motion_step__feed_per_tooth_mm")]
    internal static extern double MotionStepFeedPerToothMm(double p0, double p1, int p2);
    [DllImport("core.dll", EntryPoint = "motion_step__cycle_period_s")]
    internal static extern double MotionStepCyclePeriodS(double p0);
    [DllImport("core.dll", EntryPoint = "motion_step__tooth_arc_duration_s")]
    internal static extern double MotionStepToothArcDurationS(double p0, int p1);
    [DllImport("core.dll", EntryPoint = "motion_step__measure_actual_tip_feedrate_mmds")]
    internal static extern double MotionStepMeasureActualTipFeedrateMmds(in vec3d_t pre_tip_point, int p1, in vec3d_t cur_tip_point, int p3, long p4, int p5, double p6);
    [DllImport("core.dll", EntryPoint = "motion_step__program_cl")]
    internal static extern void MotionStepProgramCl(in dvec3d_t geom_cl, in mat4d_t program_zero_to_workpiece_geom, out dvec3d_t p2);
    [DllImport("core.dll", EntryPoint = "motion_step__seq_on_tool_running")]
    internal static extern void MotionStepSeqOnToolRunning(in mat4d_t pre, in mat4d_t cur, out mat4d_t p2, out mat4d_t p3);
    /// <summary>
    /// Each _by_frame variant takes an extra workpiece_geom_to_tool_running matrix as input, which
    /// shifts its out parameters one position right compared with the plain variant.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "motion_step__seq_on_tool_running_by_frame")]
    internal static extern void MotionStepSeqOnToolRunningByFrame(in mat4d_t pre, in mat4d_t cur, in mat4d_t workpiece_geom_to_tool_running, out mat4d_t p3, out mat4d_t p4);
    [DllImport("core.dll", EntryPoint = "motion_step__tool_running_to_workpiece_geom")]
    internal static extern void MotionStepToolRunningToWorkpieceGeom(in mat4d_t pre, in mat4d_t cur, out mat4d_t p2);
    [DllImport("core.dll", EntryPoint = "motion_step__program_to_tool_running")]
    internal static extern void MotionStepProgramToToolRunning(in mat4d_t pre, in mat4d_t cur, in mat4d_t workpiece_geom_to_program_zero, out mat4d_t p3);
    [DllImport("core.dll", EntryPoint = "motion_step__tool_running_to_program")]
    internal static extern void MotionStepToolRunningToProgram(in mat4d_t pre, in mat4d_t cur, in mat4d_t workpiece_geom_to_program_zero, out mat4d_t p3);
    [DllImport("core.dll", EntryPoint = "motion_step__tooth_seq_on_tool_running")]
    internal static extern void MotionStepToothSeqOnToolRunning(in mat4d_t pre, in mat4d_t cur, in dvec3d_t pre_tooth_cl, double p3, double p4, out mat4d_t p5, out mat4d_t p6);
    [DllImport("core.dll", EntryPoint = "motion_step__tooth_seq_on_tool_running_by_frame")]
    internal static extern void MotionStepToothSeqOnToolRunningByFrame(in mat4d_t pre, in mat4d_t cur, in dvec3d_t pre_tooth_cl, double p3, in mat4d_t workpiece_geom_to_tool_running, double p5, out mat4d_t p6, out mat4d_t p7);
    [DllImport("core.dll", EntryPoint = "motion_step__move")]
    internal static extern void MotionStepMove(in mat4d_t pre, in mat4d_t cur, in mat4d_t program_zero_to_workpiece_geom, out vec3d_t p3, out vec3d_t p4, out double p5, out vec3d_t p6);
    [DllImport("core.dll", EntryPoint = "motion_step__program_cusp")]
    internal static extern void MotionStepProgramCusp(double p0, double p1, out double p2, out double p3);
    /// <summary>
    /// Because p4 is [Out], the marshaller copies back whatever the native side writes into it;
    /// this class does not interpret the int return or p5.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "motion_step__side_cusp_list_mm")]
    internal static extern int MotionStepSideCuspListMm(double p0, double p1, int p2, int p3, [Out] double[] p4, int p5);
    /// <summary>
    /// MatInterpolationBuild fills a MatInterpolationKit from two matrices, and
    /// MatInterpolationGetInterpolation reads that kit by reference together with p1, so one kit
    /// can be built once and sampled for many p1 values.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "mat_interpolation__build")]
    internal static extern void MatInterpolationBuild(in mat4d_t m0, in mat4d_t m1, out MatInterpolationKit p2);
    [DllImport("core.dll", EntryPoint = "mat_interpolation__get_interpolation")]
    internal static extern void MatInterpolationGetInterpolation(in MatInterpolationKit kit, double p1, out mat4d_t p2);

    #region 类型
    /// <summary>
    /// The field order, Direction then Angle, sets the sequential layout that the native side reads
    /// and writes. Reordering or adding fields breaks both
    /// MillingMotionUtilGetDirectionOrthogonalAxisAngle and MatInterpolationKit, which embeds this
    /// struct.
    /// </summary>
    internal struct OrthogonalAxisAngle
    {
        public vec3d_t Direction;
        public double Angle;
    }
    /// <summary>
    /// Filled by MatInterpolationBuild and consumed by MatInterpolationGetInterpolation, it crosses
    /// the boundary as one block by reference, so its sequential field order must match the native
    /// kit.
    /// </summary>
    internal struct MatInterpolationKit
    {
        public NativeMotionApi.OrthogonalAxisAngle AxisAngle;
        public vec3d_t Position;
        public mat4d_t StartMat;
        public mat4d_t EndMat;
    }

    #endregion

    #region 阀句柄
    /// <summary>创建后务必 <see cref="StepMotionValveDelete"/>。</summary>
    [DllImport("core.dll", EntryPoint = "step_motion_valve__new")]
    internal static extern nint StepMotionValveNew();
    /// <summary>
    /// Clear, step and delete all expect a live handle from StepMotionValveNew; after delete the
    /// handle is dangling and must not be passed again.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "step_motion_valve__delete")]
    internal static extern void StepMotionValveDelete(nint p0);
    [DllImport("core.dll", EntryPoint = "step_motion_valve__clear")]
    internal static extern void StepMotionValveClear(nint p0);
    [DllImport("core.dll", EntryPoint = "step_motion_valve__step")]
    internal static extern int StepMotionValveStep(nint p0, in mat4d_t at, out mat4d_t p2, out mat4d_t p3);
    [DllImport("core.dll", EntryPoint = "cl_machining_valve__new")]
    internal static extern nint ClMachiningValveNew();
    [DllImport("core.dll", EntryPoint = "cl_machining_valve__delete")]
    internal static extern void ClMachiningValveDelete(nint p0);
    [DllImport("core.dll", EntryPoint = "cl_machining_valve__clear")]
    internal static extern void ClMachiningValveClear(nint p0);
    [DllImport("core.dll", EntryPoint = "cl_machining_valve__reset_remembered_turn")]
    internal static extern void ClMachiningValveResetRememberedTurn(nint p0);
    [DllImport("core.dll", EntryPoint = "cl_machining_valve__step")]
    internal static extern int ClMachiningValveStep(nint p0, in mat4d_t at, out mat4d_t p2, out mat4d_t p3);
    /// <summary>
    /// Gives the same int-plus-two-matrices result as ClMachiningValveStep, but is driven by a
    /// dvec3d_t cl instead of a full matrix.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "cl_machining_valve__step_cl")]
    internal static extern int ClMachiningValveStepCl(nint p0, in dvec3d_t cl, out mat4d_t p2, out mat4d_t p3);
    [DllImport("core.dll", EntryPoint = "cl_machining_valve__set_is_spin_machining")]
    internal static extern void ClMachiningValveSetIsSpinMachining(nint p0, int p1);
    [DllImport("core.dll", EntryPoint = "cl_machining_valve__get_is_spin_machining")]
    internal static extern int ClMachiningValveGetIsSpinMachining(nint p0);
    #endregion

    internal static mat4d_t[] InterpolateClMats(in mat4d_t clMat0, in dvec3d_t targetCl)
    {
        // With a null buffer and a 0 length, the return value is used only as the element count to
        // allocate.
        int count = MotionUtilInterpolateClMat(in clMat0, in targetCl, null, 0);
        // A count of 0 yields an empty array, and a negative count makes this allocation throw
        // OverflowException.
        var mat4ds = new mat4d_t[count];
        // The return value of this second call is ignored, and the array length from the first
        // call is passed in, so both calls must see the same inputs.
        MotionUtilInterpolateClMat(in clMat0, in targetCl, mat4ds, count);

        return mat4ds;
    }

    /// <summary>
    /// Uses the same two-call pattern as InterpolateClMats, with a target normal in place of a
    /// target cl.
    /// </summary>
    internal static mat4d_t[] InterpolateClRotMatsByClNormal(in mat4d_t clMat0, in vec3d_t targetClNormal)
    {
        int count = MotionUtilInterpolateClRotMatByClNormal(in clMat0, in targetClNormal, null, 0);
        var mat4ds = new mat4d_t[count];
        MotionUtilInterpolateClRotMatByClNormal(in clMat0, in targetClNormal, mat4ds, count);

        return mat4ds;
    }
}
