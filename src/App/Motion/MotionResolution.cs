/*
 * Binds native core.dll motion functions through P/Invoke and mirrors the structs they exchange as
 * sequential C# structs. The expansion entries build an opaque nint handle from an act and a
 * resolution. Further calls then copy machine, cutter-location or refused steps from that handle
 * into caller arrays, or resplit or continue it. The runner entries change an ActRunnerState in
 * place. A static constructor first checks the byte size of the eight exchanged structs and
 * selected field offsets against fixed numbers, so a layout that differs throws instead of being
 * passed to native code.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using App.Localization;
using Hi.Geom;

namespace App.Motion;

internal static class CoreInterop
{
    #region Layout Checks

    /// <summary>
    /// Builds the message from the given text, two table strings and the expected value; value is
    /// used only in the message.
    /// </summary>
    internal static void AssertLayout(bool condition, string message, int value)
    {
        if (!condition)
        {
            throw new InvalidOperationException($"{message}{StringTable.CachedText260()}{value}{StringTable.CachedText261()}");
        }
    }

    /// <summary>
    /// Views both references as byte references and takes Unsafe.ByteOffset between them, which
    /// gives the member's distance from the owner's start. This only means something when member is
    /// a field reached through the same owner reference, as in the static constructor. Example:
    /// MotionResolution starts with two 4-byte ints, so LinearStep is expected at 8.
    /// </summary>
    internal static void AssertFieldOffset<TOwner, TMember>(ref TOwner owner, ref TMember member, string field, int expectedOffset)
    {
        int actualOffset = (int)Unsafe.ByteOffset(ref Unsafe.As<TOwner, byte>(ref owner), ref Unsafe.As<TMember, byte>(ref member));
        if (actualOffset != expectedOffset)
        {
            throw new InvalidOperationException($"{typeof(TOwner).Name}{StringTable.CachedText18()}{field}{StringTable.CachedText262()}{actualOffset}{StringTable.CachedText263()}{expectedOffset}{StringTable.CachedText18()}");
        }
    }

    #endregion

    #region API Calls

    /// <summary>
    /// Because of in, both structs go to native code by reference. The returned nint is the handle
    /// that the other act_expansion__ entries take as their first argument, and cc and status come
    /// back through out.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "act_expansion__new")]
    internal static extern nint ExpansionNew(in ExpansionAct act, in MotionResolution resolution, double activated_at_nanos, nint activate_bias, out int cc, out int status);

    [DllImport("core.dll", EntryPoint = "act_expansion__delete")]
    internal static extern void ExpansionDelete(nint expansion);

    /// <summary>
    /// [Out] makes the marshaller copy native writes back into the managed array, and
    /// steps_capacity passes how many elements that array offers.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "act_expansion__copy_mc_xyzabc_steps")]
    internal static extern int ActExpansionCopyMcXyzabcSteps(nint expansion, int flags, [Out] McAbcStep[] steps, int steps_capacity);

    [DllImport("core.dll", EntryPoint = "act_expansion__copy_mc_xyz_steps")]
    internal static extern int ActExpansionCopyMcXyzSteps(nint expansion, int flags, [Out] McXyzStep[] steps, int steps_capacity);

    [DllImport("core.dll", EntryPoint = "act_expansion__copy_cl_steps")]
    internal static extern int ActExpansionCopyClSteps(nint expansion, int flags, [Out] ClStep[] steps, int steps_capacity);

    [DllImport("core.dll", EntryPoint = "act_expansion__copy_refused")]
    internal static extern int ActExpansionCopyRefused(nint expansion, int format, [Out] RefusedStep[] refused, int steps_capacity);

    [DllImport("core.dll", EntryPoint = "act_expansion__resplit")]
    internal static extern int ExpansionResplit(nint expansion, int flags, in MotionResolution resolution, nint activate_bias, int steps_capacity, out int out_num_steps, out int cc);

    [DllImport("core.dll", EntryPoint = "act_expansion__continue")]
    internal static extern int ExpansionContinue(nint expansion, nint curr_runpos, int start_on_demand_step, out int out_num_steps, out int cc);

    /// <summary>
    /// Takes the resolution by ref, so native code changes the caller's struct, unlike the
    /// read-only in parameters of the two entries below.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "motion_resolution__adjust")]
    internal static extern void MotionResolutionAdjust(ref MotionResolution pThis, int flags, double c_time, double avg_speed);

    [DllImport("core.dll", EntryPoint = "motion_resolution__step_num_by_duration")]
    internal static extern int MotionResolutionStepNumByDuration(in MotionResolution resolution, long duration_us, double spd, out int convergent);

    [DllImport("core.dll", EntryPoint = "motion_resolution__rotary_axis_resolution_rad")]
    internal static extern double MotionResolutionRotaryAxisResolutionRad(in MotionResolution resolution);

    /// <summary>
    /// The runner entries take the state by ref, so every native change lands in the caller's own
    /// ActRunnerState instance.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "state_act_runner__init")]
    internal static extern void ActRunnerInit(ref ActRunnerState pThis);

    [DllImport("core.dll", EntryPoint = "state_act_runner__reset")]
    internal static extern void ActRunnerReset(ref ActRunnerState pThis);

    [DllImport("core.dll", EntryPoint = "state_act_runner__proc_act")]
    internal static extern int ActRunnerProcAct(ref ActRunnerState pThis, in ExpansionAct act);

    [DllImport("core.dll", EntryPoint = "state_act_runner__begin_step")]
    internal static extern void ActRunnerBeginStep(ref ActRunnerState pThis, out StepInfo step);

    #endregion

    #region Public API

    /// <summary>
    /// Runs once, before the first use of any static member of CoreInterop, the extern calls
    /// included. If a check throws, the runtime wraps it in a TypeInitializationException, and
    /// every later use of the class fails the same way.
    /// </summary>
    static CoreInterop()
    {
        // The expected sizes follow from the field lists. For example, MotionResolution is 2 ints
        // (8) plus 5 doubles (40), which gives 48, and StepInfo is 2 longs (16) plus 6 ints (24),
        // which gives 40.
        AssertLayout(Unsafe.SizeOf<ExpansionAct>() == 560, StringTable.CachedText236(), 560);
        AssertLayout(Unsafe.SizeOf<MotionResolution>() == 48, StringTable.CachedText237(), 48);
        AssertLayout(Unsafe.SizeOf<ActRunnerState>() == 144, StringTable.CachedText238(), 144);
        AssertLayout(Unsafe.SizeOf<StepInfo>() == 40, StringTable.CachedText239(), 40);
        AssertLayout(Unsafe.SizeOf<McAbcStep>() == 56, StringTable.CachedText240(), 56);
        AssertLayout(Unsafe.SizeOf<McXyzStep>() == 32, StringTable.CachedText241(), 32);
        AssertLayout(Unsafe.SizeOf<ClStep>() == 56, StringTable.CachedText242(), 56);
        AssertLayout(Unsafe.SizeOf<RefusedStep>() == 56, StringTable.CachedText243(), 56);

        ExpansionAct act = default;
        AssertFieldOffset(ref act, ref act.StartOffset, StringTable.CachedText244(), 16);
        AssertFieldOffset(ref act, ref act.Feedrate, StringTable.CachedText245(), 32);
        // Four ints and two longs put Feedrate at 32, and with Tolerance after it Points sits at
        // 48. Points to Normals spans 240 bytes, so each of the five dvec3d_t takes 48 bytes.
        // Normals to Frame spans 144, so each of the six vec3d_t takes 24. Frame then fills 560 −
        // 432 = 128 bytes.
        AssertFieldOffset(ref act, ref act.Points, StringTable.CachedText246(), 48);
        AssertFieldOffset(ref act, ref act.Normals, StringTable.CachedText247(), 288);
        AssertFieldOffset(ref act, ref act.Frame, StringTable.CachedText248(), 432);

        MotionResolution resolution = default;
        AssertFieldOffset(ref resolution, ref resolution.LinearStep, StringTable.CachedText249(), 8);
        AssertFieldOffset(ref resolution, ref resolution.RotaryStep, StringTable.CachedText250(), 32);

        ActRunnerState state = default;
        // Six longs (48 bytes) come before PositionX, and three positions plus FeedOverride put
        // SpindleState at 80. Each later int adds 4, giving ToolIndex 96, PlaneTag 116, FeedState
        // 128 and ErrorTag 140, which ends the struct at 144.
        AssertFieldOffset(ref state, ref state.PositionX, StringTable.CachedText251(), 48);
        AssertFieldOffset(ref state, ref state.SpindleState, StringTable.CachedText252(), 80);
        AssertFieldOffset(ref state, ref state.ToolIndex, StringTable.CachedText253(), 96);
        AssertFieldOffset(ref state, ref state.PlaneTag, StringTable.CachedText254(), 116);
        AssertFieldOffset(ref state, ref state.FeedState, StringTable.CachedText255(), 128);
        AssertFieldOffset(ref state, ref state.ErrorTag, StringTable.CachedText256(), 140);

        StepInfo step = default;
        AssertFieldOffset(ref step, ref step.StepIndex, StringTable.CachedText257(), 16);
        AssertFieldOffset(ref step, ref step.StepCount, StringTable.CachedText258(), 32);

        McAbcStep mcAbcStep = default;
        // Three step structs reuse one label string for their index field, so a failure message
        // tells them apart only by type name and offsets.
        AssertFieldOffset(ref mcAbcStep, ref mcAbcStep.McAbcIndex, StringTable.CachedText244(), 48);

        McXyzStep mcXyzStep = default;
        // A 24-byte vec3d_t puts the index at 24 and makes the struct 32 bytes, against 56 for the
        // dvec3d_t-based steps.
        AssertFieldOffset(ref mcXyzStep, ref mcXyzStep.McXyzIndex, StringTable.CachedText244(), 24);

        ClStep clStep = default;
        AssertFieldOffset(ref clStep, ref clStep.ClIndex, StringTable.CachedText244(), 48);

        RefusedStep refusedStep = default;
        AssertFieldOffset(ref refusedStep, ref refusedStep.RefusedCode, StringTable.CachedText259(), 48);
    }

    #region Structure

    /// <summary>
    /// InlineArray lays five dvec3d_t values back to back, so the buffer sits inline in
    /// ExpansionAct at a fixed size of five elements.
    /// </summary>
    [InlineArray(5)]
    internal struct DVec3Buffer
    {
        private dvec3d_t _element;
    }

    [InlineArray(6)]
    internal struct Vec3Buffer
    {
        private vec3d_t _element;
    }

    /// <summary>
    /// Sequential layout keeps the declared field order, which the offsets checked in the static
    /// constructor depend on; inserting or reordering a field moves them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ExpansionAct
    {
        public int ActId;
        public int ActKind;
        public int ActPriority;
        public int ActVersion;
        public long StartOffset;
        public long EndOffset;
        public double Feedrate;
        public double Tolerance;
        public DVec3Buffer Points;
        public Vec3Buffer Normals;
        public mat4d_t Frame;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MotionResolution
    {
        public int AxisCount;
        public int StepCount;
        public double LinearStep;
        public double Scale;
        public double Offset;
        public double RotaryStep;
        public double ResolutionTolerance;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ActRunnerState
    {
        public long StepCursor;
        public long StepCursorTag;
        public long ActBufferHandle;
        public long ActBufferTag;
        public long OutputHandle;
        public long OutputTag;
        public double PositionX;
        public double PositionY;
        public double PositionZ;
        public double FeedOverride;
        public int SpindleState;
        public int SpindleTag;
        public int CoolantState;
        public int CoolantTag;
        public int ToolIndex;
        public int ToolTag;
        public int ModeA;
        public int ModeB;
        public int PlaneState;
        public int PlaneTag;
        public int WorkOffset;
        public int WorkOffsetTag;
        public int FeedState;
        public int FeedTag;
        public int ErrorCode;
        public int ErrorTag;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct StepInfo
    {
        public long StepTimeNs;
        public long StepTimeTag;
        public int StepIndex;
        public int StepIndexTag;
        public int StepFlags;
        public int StepFlagsTag;
        public int StepCount;
        public int StepCountTag;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct McAbcStep
    {
        public dvec3d_t McAbcPoint;
        public long McAbcIndex;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct McXyzStep
    {
        public vec3d_t McXyzPoint;
        public long McXyzIndex;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ClStep
    {
        public dvec3d_t ClPoint;
        public long ClIndex;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RefusedStep
    {
        public dvec3d_t RefusedPoint;
        public int RefusedCode;
        public int RefusedFlags;
    }
    #endregion

    #endregion
}
