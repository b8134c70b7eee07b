/*
 * Connects milling simulation objects to a native physics library. It builds native force and
 * thermal sessions from the cutter, its materials and the cutting parameters, then packs each
 * step's inputs into fixed-layout structs and flat arrays. It calls the native step functions and
 * turns their outputs into force briefs, force luggage, or updated temperature and wear values on
 * the sequence state. Each session object owns a native handle that its finalizer deletes, so
 * every native call keeps the session alive until the call returns. A static constructor checks
 * the managed struct layouts before any call can run. Interlocked counters track attempts,
 * successes, failures and replays.
 */
using App.Localization;
using Hi.Cbtr;
using Hi.Geom;
using NormeTo;
using Hi.MachiningSteps;
using Hi.Milling.Cutters;
using Hi.Milling.Engagements;
using Hi.Milling.FluteContours;
using Hi.Milling.MillingTools;
using Hi.MillingForces;
using Hi.MillingForces.Fittings;
using Hi.MillingForces.ProfileMillingParas;
using Hi.MillingForces.RakeFaceCuttingParas;
using Hi.NcMech.Workpieces;
using DrameLio;
using Hi.Physics;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace App.Motion
{
    internal static partial class MillingNative
    {
        /// <summary>
        /// Runs once, before the first use of the class. It compares each struct's managed size and
        /// field offsets with the byte positions the native side reads. A mismatch throws
        /// InvalidOperationException here, so the class fails to initialize and no native call can
        /// receive a shifted layout. Each field name shown in the error comes from the string
        /// table.
        /// </summary>
        static MillingNative()
        {
            // The expected 112 bytes are thirteen doubles (13 × 8 = 104) followed by two 4-byte
            // ints (104 + 8 = 112).
            ValidateStructSize<ForceStepRecord>(112);
            // A default instance is enough, because only the addresses of its fields are compared,
            // never their values.
            ForceStepRecord record = default(ForceStepRecord);
            ValidateFieldOffset(ref record, ref record.initialTemperature, StringTable.LK(), 0);
            ValidateFieldOffset(ref record, ref record.initialSpeed, StringTable.Lk(), 8);
            ValidateFieldOffset(ref record, ref record.initialDepth, StringTable.LL(), 16);
            ValidateFieldOffset(ref record, ref record.initialWidth, StringTable.Ll(), 24);
            ValidateFieldOffset(ref record, ref record.shearAngle, StringTable.LM(), 32);
            ValidateFieldOffset(ref record, ref record.shearStress, StringTable.Lm(), 40);
            ValidateFieldOffset(ref record, ref record.rakeAngle, StringTable.LN(), 48);
            ValidateFieldOffset(ref record, ref record.clearanceAngle, StringTable.Ln(), 56);
            ValidateFieldOffset(ref record, ref record.bottomLength, StringTable.LO(), 64);
            ValidateFieldOffset(ref record, ref record.sideLength, StringTable.Lo(), 72);
            ValidateFieldOffset(ref record, ref record.forceMagnitude, StringTable.LP(), 80);
            ValidateFieldOffset(ref record, ref record.forceDirection, StringTable.Lp(), 88);
            ValidateFieldOffset(ref record, ref record.energyRate, StringTable.LQ(), 96);
            // The two ints start at 104, right after the thirteenth double, and fluteTotal follows
            // at 108.
            ValidateFieldOffset(ref record, ref record.contourCount, StringTable.Lq(), 104);
            ValidateFieldOffset(ref record, ref record.fluteTotal, StringTable.LR(), 108);
            // The expected 336 bytes add up as follows: two 128-byte fixed buffers give 256, five
            // doubles bring it to 296, four ints to 312, and three longs to 336.
            ValidateStructSize<ForceStepInput>(336);
            ForceStepInput input = default(ForceStepInput);
            unsafe
            {
                // Fixed-size buffers cannot be passed by ref to ValidateFieldOffset, so their
                // offsets are measured with raw pointers from the struct's start.
                byte* basePointer = (byte*)(&input);
                ThrowOffsetMismatch(StringTable.Lr(), StringTable.LS(), (int)((byte*)input.firstPadding - basePointer), 0);
                // Each fixed buffer holds 16 doubles × 8 bytes = 128 bytes, so the second buffer
                // must start at 128.
                ThrowOffsetMismatch(StringTable.Lr(), StringTable.Ls(), (int)((byte*)input.secondPadding - basePointer), 128);
            }
            // The scalar fields begin at 256, immediately after the two matrix buffers.
            ValidateFieldOffset(ref input, ref input.spindleRate, StringTable.LT(), 256);
            ValidateFieldOffset(ref input, ref input.toolRadius, StringTable.Fr(), 264);
            ValidateFieldOffset(ref input, ref input.reliefAngle, StringTable.Lt(), 272);
            ValidateFieldOffset(ref input, ref input.helixAngle, StringTable.LU(), 280);
            ValidateFieldOffset(ref input, ref input.feedRate, StringTable.Lu(), 288);
            // The first int starts at 296, after five doubles (256 + 5 × 8).
            ValidateFieldOffset(ref input, ref input.fluteCount, StringTable.LV(), 296);
            ValidateFieldOffset(ref input, ref input.sideCount, StringTable.Lv(), 300);
            ValidateFieldOffset(ref input, ref input.shearLayers, StringTable.LW(), 304);
            ValidateFieldOffset(ref input, ref input.samplePoints, StringTable.Lw(), 308);
            // The longs start at 312, after four ints (296 + 4 × 4), with no padding needed
            // because 312 is a multiple of 8.
            ValidateFieldOffset(ref input, ref input.stepCount, StringTable.LX(), 312);
            ValidateFieldOffset(ref input, ref input.iterations, StringTable.Lx(), 320);
            // The last long ends at 328 + 8 = 336, which matches the struct size checked above.
            ValidateFieldOffset(ref input, ref input.lengthTicks, StringTable.LY(), 328);
        }

        /// <summary>
        /// Interlocked.Read returns the 64-bit counter without tearing, even on 32-bit processes
        /// where a plain long read is not atomic.
        /// </summary>
        internal static long ReadForceCount()
        {
            return Interlocked.Read(ref forceCount);
        }

        internal static long ReadThermalCount()
        {
            return Interlocked.Read(ref thermalCount);
        }

        internal static long ReadRecordCount()
        {
            return Interlocked.Read(ref recordCount);
        }

        internal static long ReadReplayCount()
        {
            return Interlocked.Read(ref replayCount);
        }

        /// <summary>
        /// Lets code outside this class count its own record steps. Using Interlocked keeps
        /// increments from concurrent steps from being lost.
        /// </summary>
        internal static void AddRecordCount()
        {
            Interlocked.Increment(ref recordCount);
        }

        internal static void AddForceCount()
        {
            Interlocked.Increment(ref forceCount);
        }

        internal static void AddThermalCount()
        {
            Interlocked.Increment(ref thermalCount);
        }

        /// <summary>
        /// The native function writes its text into the builder. The builder's capacity of 1024 is
        /// passed as the size limit, so output longer than that cannot be returned whole.
        /// </summary>
        internal static string ForceDescription()
        {
            StringBuilder stringBuilder = new StringBuilder(capacity: 1024);
            MillingForceToString(stringBuilder, stringBuilder.Capacity);
            return stringBuilder.ToString();
        }

        internal static long ReadSuccessCount()
        {
            return Interlocked.Read(ref successCount);
        }

        internal static long ReadFailureCount()
        {
            return Interlocked.Read(ref failureCount);
        }

        /// <summary>
        /// Forwards to the core routine with zero for the second handle, the truncation handle and
        /// the engagement byte count. The core routine therefore sends lengthTicks 0 whenever it
        /// uses the handle instead of serialized engagement bytes.
        /// </summary>
        internal static bool TryComputeMillingForce(MillingToolPhysicsPack physicsPack, MillingCutter cutter, ICuttingPara cuttingPara, LayerMillingEngagement engagement, mat4d_t previousTransform, mat4d_t currentTransform, double firstValue, double secondValue, double thirdValue, bool firstFlag, double fourthValue, bool secondFlag, double fifthValue, int count, nint handle, out MillingForceBrief millingForceBrief, out MillingForceLuggage millingForceLuggage)
        {
            return TryComputeMillingForceCore(physicsPack, cutter, cuttingPara, engagement, previousTransform, currentTransform, firstValue, secondValue, thirdValue, firstFlag, fourthValue, secondFlag, fifthValue, count, handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out millingForceBrief, out millingForceLuggage);
        }

        /// <summary>
        /// Same as TryComputeMillingForce but also accepts a second handle, while the truncation
        /// handle and the byte count stay zero.
        /// </summary>
        internal static bool TryComputeMillingForceWithHandle(MillingToolPhysicsPack physicsPack, MillingCutter cutter, ICuttingPara cuttingPara, LayerMillingEngagement engagement, mat4d_t previousTransform, mat4d_t currentTransform, double firstValue, double secondValue, double thirdValue, bool firstFlag, double fourthValue, bool secondFlag, double fifthValue, int count, nint handle, nint secondHandle, out MillingForceBrief millingForceBrief, out MillingForceLuggage millingForceLuggage)
        {
            return TryComputeMillingForceCore(physicsPack, cutter, cuttingPara, engagement, previousTransform, currentTransform, firstValue, secondValue, thirdValue, firstFlag, fourthValue, secondFlag, fifthValue, count, handle, secondHandle, IntPtr.Zero, IntPtr.Zero, out millingForceBrief, out millingForceLuggage);
        }

        /// <summary>
        /// Reads a flat array of x, y, z triples. For example, count 2 reads [x0, y0, z0, x1, y1,
        /// z1] into two vectors. The values array must therefore hold at least count × 3 entries.
        /// </summary>
        private static List<vec3d_t> ToVectorList(double[] values, int count)
        {
            List<vec3d_t> list = new List<vec3d_t>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(new vec3d_t(values[i * 3], values[i * 3 + 1], values[i * 3 + 2]));
            }
            return list;
        }

        /// <summary>
        /// Splits a Z/R contour into two parallel arrays, [zValues, rValues], for native calls. A
        /// null or empty list gives null. The result is the shared cached instance whenever the
        /// contour matches the previous call, so callers must not modify the returned arrays.
        /// </summary>
        internal static double[][] CachedContourArrays(List<PairZr> pairs)
        {
            if (pairs == null || pairs.Count == 0)
            {
                return null;
            }
            // Volatile.Read ensures that a cache published by another thread is seen with its
            // arrays fully built.
            ContourCache cache = Volatile.Read(ref contourCache);
            if (cache != null && cache.MatchesContour(pairs))
            {
                return cache.contourArrays;
            }
            // On a cache miss, both arrays are rebuilt in list order.
            double[] zValues = new double[pairs.Count];
            double[] rValues = new double[pairs.Count];
            for (int i = 0; i < pairs.Count; i++)
            {
                zValues[i] = pairs[i].Z;
                rValues[i] = pairs[i].R;
            }
            double[][] arrays = new double[2][]
            {
                zValues,
                rValues
            };
            // Only one contour is kept. If several threads miss at the same time, the last write
            // wins, and every caller still returns the arrays it built itself.
            Volatile.Write(ref contourCache, new ContourCache(arrays));
            return arrays;
        }

        /// <summary>
        /// Scales a spindle-related value by the state's spindle force speed ratio. For example,
        /// value 100 with ratio 0.5 gives 50. A null state or a ratio of exactly 1.0 returns the
        /// value unchanged, skipping the multiplication.
        /// </summary>
        internal static double ApplySpindleSpeedRatio(double value, SeqPhysicsState state)
        {
            return (state == null || state.SpindleForceSpeedRatio == 1.0) ? value : (value * state.SpindleForceSpeedRatio);
        }

        /// <summary>
        /// Turns the substraction's contact area and the engagement's average touched period ratio
        /// into plain numbers, using 0.0 when either object is null, then runs the thermal step.
        /// </summary>
        internal static bool TryRunThermalFromSubstraction(MillingToolPhysicsPack physicsPack, MillingCutter cutter, IMachiningTool machiningTool, Workpiece workpiece, MachineMotionStep step, Substraction substraction, LayerMillingEngagement engagement, MillingForceBrief forceBrief, double ambientHeat, CoolantHeatCondition coolantCondition, CoolantMode coolantMode, double radius, SeqPhysicsState state, bool isInContact, bool engagementFlag, Action<string> log)
        {
            return TryRunThermal(physicsPack, cutter, machiningTool, workpiece, step, substraction?.ContactContoursArea ?? 0.0, engagement?.AvgTouchedPeriodRatio ?? 0.0, forceBrief, ambientHeat, coolantCondition, coolantMode, radius, state, isInContact, engagementFlag, log);
        }

        /// <summary>
        /// Advances the cutter's thermal and wear state by one machining step. It checks the
        /// inputs, gets a thermal session, packs the step into ThermalStepInput, runs the native
        /// thermal step, and writes temperatures, heat fractions and wear back into the state. It
        /// returns false and leaves the state unchanged on any precondition or native failure. On
        /// success the state is updated and true is returned.
        /// </summary>
        internal static bool TryRunThermal(MillingToolPhysicsPack physicsPack, MillingCutter cutter, IMachiningTool machiningTool, Workpiece workpiece, MachineMotionStep step, double contactArea, double touchRatio, MillingForceBrief forceBrief, double ambientHeat, CoolantHeatCondition coolantCondition, CoolantMode coolantMode, double radius, SeqPhysicsState state, bool isInContact, bool engagementFlag, Action<string> log)
        {
            // A missing material, missing thermal constants, zero flutes or no coolant condition
            // make the step impossible. These cases return false without touching the failure
            // counter, because no native work was attempted.
            if (((IGetFluteNum)machiningTool).GetFluteNum() == 0 || cutter.ShankMaterial == null || cutter.FluteMaterial == null || workpiece?.WorkpieceMaterial == null || coolantCondition == null || !cutter.ShankMaterial.HasThermalConstants || !cutter.FluteMaterial.HasThermalConstants || !workpiece.WorkpieceMaterial.HasThermalConstants)
            {
                return false;
            }
            List<double> cutterFluteTemperatureList = state.CutterFluteTemperatureList;
            // Flute temperatures come from earlier steps, so a state that has none yet cannot be
            // advanced.
            if (cutterFluteTemperatureList == null)
            {
                return false;
            }
            // The factory passed to physicsPack.A builds a thermal session from the cutter, the
            // tool, the workpiece's cutting parameters and the pack.
            ThermalSession session = physicsPack.A(new Func<ThermalSession>(() => ThermalSession.CreateThermalSession(cutter, machiningTool, workpiece.CuttingPara, physicsPack)));
            if (session == null)
            {
                Interlocked.Increment(ref failureCount);
                return false;
            }
            // The session's layer count is the number of flute thermal layers plus one, so the
            // state's flute temperature list must hold exactly that many values. For example, 3
            // thermal layers need 4 temperatures.
            if (cutterFluteTemperatureList.Count != session.ReadLayerCount())
            {
                Interlocked.Increment(ref failureCount);
                return false;
            }
            List<double> cutterShankTemperatureList = state.CutterShankTemperatureList;
            // Uses -1 for a missing shank temperature list, which keeps "no list" separate from an
            // empty list.
            int shankCount = cutterShankTemperatureList?.Count ?? (-1);
            // When the session has shank sections, the state must carry one shank temperature per
            // section. When it has none, any non-empty shank list is a mismatch and also counts as
            // a failure.
            if (session.ReadContourCount() > 0)
            {
                if (shankCount != session.ReadContourCount())
                {
                    Interlocked.Increment(ref failureCount);
                    return false;
                }
            }
            else if (shankCount > 0)
            {
                Interlocked.Increment(ref failureCount);
                return false;
            }
            WorkpieceMaterial workpieceMaterial = workpiece.WorkpieceMaterial;
            // Step values are packed here. The spindle speed is scaled by the state's speed ratio,
            // and force-derived values fall back to 0.0 when no force brief is given. The current
            // temperatures and accumulated wear come from the state. The state's shear and
            // friction heat fractions go into the previousTemperature and previousHeatFlux fields,
            // and the accumulated crater wear is sent twice.
            ThermalStepInput input = new ThermalStepInput
            {
                spindleSpeed = ApplySpindleSpeedRatio(step.SpindleSpeed_radds, state),
                stepDuration = step.StepDuration.TotalSeconds,
                ambientHeat = ambientHeat,
                convectionCoefficient = coolantCondition.GetEffectiveConvectionCoefficient_Wdmm2K(coolantMode),
                coolantTemperature = coolantCondition.CoolantTemperature_K,
                radiusInput = radius,
                heatConductivity = workpieceMaterial.HeatConductivity_WdmmK,
                density = workpieceMaterial.Density_gdmm3,
                heatCapacity = workpieceMaterial.HeatCapacity_JdgK,
                contactArea = contactArea,
                touchRatio = touchRatio,
                uncutThickness = forceBrief?.UncutChipThickness_mm ?? 0.0,
                plasticDepth = forceBrief?.GetWorkpiecePlasticDepth_mm(workpieceMaterial) ?? 0.0,
                chipThickness = forceBrief?.ChipThickness_mm ?? 0.0,
                frictionPower = forceBrief?.FrictionPower_W ?? 0.0,
                axialPower = forceBrief?.GetAxialPowerTakenByWorkpiece_W() ?? 0.0,
                chipMass = forceBrief?.GetChipMass_g(workpieceMaterial) ?? 0.0,
                chipPowerRatio = forceBrief?.SelectEngagementValue(engagementFlag) ?? 0.0,
                rakeContactArea = forceBrief?.RakeFaceCycleAvgContactArea_mm2 ?? 0.0,
                chipHeatFraction = forceBrief?.GetTertiaryEngagement() ?? 0.0,
                cutterBodyTemperature = state.CutterBodyTemperature_K,
                cutterSurfaceTemperature = state.CutterSurfaceTemperature_K,
                previousTemperature = state.GetShearHeatFraction(),
                previousHeatFlux = state.GetFrictionHeatFraction(),
                craterWear = state.AccumulatedCraterWear_um,
                flankWidth = state.AccumulatedFlankWearWidth_um,
                craterWearSnapshot = state.AccumulatedCraterWear_um,
                flankDepth = state.AccumulatedFlankWearDepth_um,
                contactFlag = isInContact ? 1 : 0
            };
            // Copies the state lists into arrays so the native call reads a stable snapshot, even
            // if the state's lists are replaced later.
            double[] fluteTemperatures = cutterFluteTemperatureList.ToArray();
            double[] shankTemperatures = cutterShankTemperatureList?.ToArray();
            // The flute output buffer matches the session's layer count, which was already checked
            // against the input list.
            double[] fluteResult = new double[session.ReadLayerCount()];
            // The shank output buffer has at least one slot, so a session with no shank sections
            // still passes a non-empty array.
            double[] shankResult = new double[Math.Max(session.ReadContourCount(), 1)];
            double[] extraResult = new double[7];
            // Sends the session handle, the packed input and both temperature snapshots with their
            // counts. It receives the new flute and shank temperatures plus a result struct. Any
            // non-zero status is a failure.
            int status = MillingPhysicsRunThermalStep(session.ReadHandle(), ref input, fluteTemperatures, fluteTemperatures.Length, shankTemperatures, shankCount, fluteResult, shankResult, extraResult, out var result);
            // Keeps the session from being finalized, and its native handle deleted, while the
            // native step above may still be using it.
            GC.KeepAlive(session);
            if (status != 0)
            {
                Interlocked.Increment(ref failureCount);
                return false;
            }
            // The state is written only after a zero status, so a failed step leaves every state
            // value as it was.
            state.CutterBodyTemperature_K = result.cutterBodyTemperatureOut;
            state.CutterSurfaceTemperature_K = result.cutterSurfaceTemperatureOut;
            state.WorkpieceSurfaceTemperature_K = result.workpieceSurfaceTemperature;
            state.ChipTemperature_K = result.chipTemperature;
            // Replaces the flute list with a new list instead of modifying the old one, so the
            // earlier snapshot is not changed.
            state.CutterFluteTemperatureList = new List<double>(fluteResult);
            // The native side reports how many shank values it wrote. A negative count clears the
            // shank list to null. Otherwise only that many leading values of the buffer are kept.
            state.CutterShankTemperatureList = ((result.shankCount < 0) ? ((List<double>)null) : new List<double>(new ArraySegment<double>(shankResult, 0, result.shankCount)));
            // These two values come back in as the previousTemperature and previousHeatFlux inputs
            // of the next step, carrying the heat fractions from one step to the next.
            state.SetShearHeatFraction(result.fluteHardnessDrop);
            state.SetFrictionHeatFraction(result.flankRate);
            state.InstantCraterWear_um = result.instantCraterWear;
            state.AccumulatedCraterWear_um = result.accumulatedCraterWear;
            state.AccumulatedFlankWearDepth_um = result.accumulatedFlankDepth;
            state.AccumulatedFlankWearWidth_um = result.accumulatedFlankWidth;
            // When the native step raises its warning flag, one message is sent to the log. It is
            // built from the step duration and the constant 1000 between string-table texts.
            // Without a log delegate the warning is dropped.
            if (result.warningFlag != 0 && log != null)
            {
                Action<string> action = log;
                DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new DefaultInterpolatedStringHandler(142, 2);
                defaultInterpolatedStringHandler.AppendLiteral(StringTable.lb());
                defaultInterpolatedStringHandler.AppendFormatted(step.StepDuration);
                defaultInterpolatedStringHandler.AppendLiteral(StringTable.lC());
                defaultInterpolatedStringHandler.AppendLiteral(StringTable.lc());
                defaultInterpolatedStringHandler.AppendFormatted(1000);
                defaultInterpolatedStringHandler.AppendLiteral(StringTable.ek());
                defaultInterpolatedStringHandler.AppendLiteral(StringTable.lD());
                action(defaultInterpolatedStringHandler.ToStringAndClear());
            }
            // Only steps that reach this point count as successes.
            Interlocked.Increment(ref successCount);
            return true;
        }

        /// <summary>
        /// Throws InvalidOperationException when the managed size of T differs from the byte count
        /// the native code expects. The message names the type and both sizes.
        /// </summary>
        internal static void ValidateStructSize<T>(int expectedSize)
        {
            // Unsafe.SizeOf gives the managed size including any padding, which is the size that
            // matters when the struct is passed by ref.
            int size = Unsafe.SizeOf<T>();
            if (size != expectedSize)
            {
                DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new DefaultInterpolatedStringHandler(89, 3);
                defaultInterpolatedStringHandler.AppendFormatted(typeof(T).Name);
                defaultInterpolatedStringHandler.AppendLiteral(StringTable.Fn());
                defaultInterpolatedStringHandler.AppendFormatted(size);
                defaultInterpolatedStringHandler.AppendLiteral(StringTable.ld());
                defaultInterpolatedStringHandler.AppendFormatted(expectedSize);
                defaultInterpolatedStringHandler.AppendLiteral(StringTable.lE());
                throw new InvalidOperationException(defaultInterpolatedStringHandler.ToStringAndClear());
            }
        }

        /// <summary>
        /// Measures a field's byte offset as the distance between the struct's start and the
        /// field's reference. Both references must point into the same instance, as in the static
        /// constructor.
        /// </summary>
        internal static void ValidateFieldOffset<TStruct, TField>(ref TStruct structure, ref TField field, string fieldName, int expectedOffset)
        {
            int offset = (int)Unsafe.ByteOffset(ref Unsafe.As<TStruct, byte>(ref structure), ref Unsafe.As<TField, byte>(ref field));
            ThrowOffsetMismatch(typeof(TStruct).Name, fieldName, offset, expectedOffset);
        }

        /// <summary>
        /// Throws InvalidOperationException with the type name, field name, actual offset and
        /// expected offset whenever the two offsets differ. Equal offsets return silently.
        /// </summary>
        internal static void ThrowOffsetMismatch(string typeName, string fieldName, int offset, int expectedOffset)
        {
            if (offset != expectedOffset)
            {
                DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new DefaultInterpolatedStringHandler(44, 4);
                defaultInterpolatedStringHandler.AppendFormatted(typeName);
                defaultInterpolatedStringHandler.AppendLiteral(StringTable.CachedText18());
                defaultInterpolatedStringHandler.AppendFormatted(fieldName);
                defaultInterpolatedStringHandler.AppendLiteral(StringTable.CachedText262());
                defaultInterpolatedStringHandler.AppendFormatted(offset);
                defaultInterpolatedStringHandler.AppendLiteral(StringTable.CachedText263());
                defaultInterpolatedStringHandler.AppendFormatted(expectedOffset);
                defaultInterpolatedStringHandler.AppendLiteral(StringTable.CachedText18());
                throw new InvalidOperationException(defaultInterpolatedStringHandler.ToStringAndClear());
            }
        }


        /// <summary>
        /// Owns one native force session built from a cutter's flute contours and packed cutting
        /// parameters. It also keeps the friction coefficient used to build it. Callers call
        /// GC.KeepAlive after each native call that uses the handle.
        /// </summary>
        internal sealed class ForceSession
        {
            /// <summary>
            /// The native session pointer. It is zero after the finalizer has deleted the session.
            /// </summary>
            private IntPtr handle;

            private readonly double friction;

            internal IntPtr ReadHandle()
            {
                return this.handle;
            }

            private void WriteHandle(IntPtr value)
            {
                this.handle = value;
            }

            internal double ReadFriction()
            {
                return this.friction;
            }

            private ForceSession(IntPtr handle, double friction)
            {
                this.WriteHandle(handle);
                this.friction = friction;
            }

            /// <summary>
            /// Deletes the native session once when the object is collected, then zeroes the handle
            /// so the delete cannot run again.
            /// </summary>
            ~ForceSession()
            {
                if (this.ReadHandle() != IntPtr.Zero)
                {
                    MillingPhysicsSessionDelete(this.ReadHandle());
                    this.WriteHandle(IntPtr.Zero);
                }
            }

            /// <summary>
            /// Builds a session, or returns null if the cutting parameters are of an unsupported
            /// type, the flute contours are missing, the native constructor returns zero, or any
            /// exception is thrown. Callers therefore only need to check for null.
            /// </summary>
            internal static ForceSession Create(MillingCutter cutter, ICuttingPara cuttingPara, double cuttingAngle, double setupAngle)
            {
                try
                {
                    // Runs first, so an unsupported parameter type fails before any contour work
                    // is done.
                    if (!ForceSession.TryPackCuttingPara(cuttingPara, out var paraKind, out var paraDimensions, out var paraValues))
                    {
                        return null;
                    }
                    // The contours are taken at the given setup angle, so sessions made with
                    // different setup angles differ.
                    List<Hi.Milling.FluteContours.FluteContour> fluteContourList = FluteContourUtil.GetFluteContourList(cutter.Fluting, setupAngle);
                    if (fluteContourList == null)
                    {
                        return null;
                    }
                    // There is one entry per flute contour. Side Z ranges use two slots per flute:
                    // the first and the last span Z.
                    int count = fluteContourList.Count;
                    int[] sideCounts = new int[count];
                    int[] bottomCounts = new int[count];
                    double[] sideZRanges = new double[count * 2];
                    List<double> sidePositions = new List<double>();
                    List<double> bottomPositions = new List<double>();
                    for (int i = 0; i < count; i++)
                    {
                        // A missing shifted side contour counts as zero side points, and its Z
                        // range slots stay 0.
                        List<Hi.Milling.FluteContours.SpanContourPos4d> spanContourPosList = fluteContourList[i].ShiftedSideContour?.GetSpanContourPosList();
                        sideCounts[i] = spanContourPosList?.Count ?? 0;
                        if (sideCounts[i] > 0)
                        {
                            // Records the Z of the first and the last span positions as this
                            // flute's side range.
                            sideZRanges[i * 2] = spanContourPosList[0].Polar.Z;
                            sideZRanges[i * 2 + 1] = spanContourPosList[spanContourPosList.Count - 1].Polar.Z;
                            ForceSession.AppendContourPositions(sidePositions, spanContourPosList);
                        }
                        // A flute without a base bottom contour gets -1, which is kept separate
                        // from 0, meaning a bottom whose shifted contour has no points.
                        if (fluteContourList[i].BaseBottomContour == null)
                        {
                            bottomCounts[i] = -1;
                            continue;
                        }
                        // Bottom points of all flutes go into one flat list, split per flute by
                        // bottomCounts.
                        List<Hi.Milling.FluteContours.SpanContourPos4d> spanContourPosList2 = fluteContourList[i].ShiftedBottomContour?.GetSpanContourPosList();
                        bottomCounts[i] = spanContourPosList2?.Count ?? 0;
                        if (bottomCounts[i] > 0)
                        {
                            ForceSession.AppendContourPositions(bottomPositions, spanContourPosList2);
                        }
                    }
                    // Uses the coating's friction coefficient when a surface material exists, and
                    // otherwise the coating default. The same value is stored in the session for
                    // ReadFriction.
                    double value = cutter.SurfaceMaterial?.FrictionCoefficient ?? CoatingMaterial.DefaultFrictionCoefficient;
                    // Only an APT shaper profile provides a roughness. Any other profile, or a
                    // null along the chain, gives rz 0 through GetValueOrDefault.
                    double? roughness = (cutter.ShaperProfile as Hi.Milling.Cutters.AptProfile)?.Apt?.GetGeneralApt()?.Rz_mm;
                    double rz = roughness.GetValueOrDefault();
                    // Flattened positions use four doubles per point. A null dimension array is
                    // sent with length 0. The cutting angle comes from the caller, which is the
                    // finite fake rake angle or 0.
                    nint sessionHandle = MillingPhysicsSessionNew(cutter.ReliefAngle_rad, cuttingAngle, value, rz, count, sideCounts, sidePositions.ToArray(), sideZRanges, bottomCounts, bottomPositions.ToArray(), paraKind, paraDimensions, paraDimensions == null ? 0 : paraDimensions.Length, paraValues, paraValues.Length);
                    return (sessionHandle != IntPtr.Zero) ? new ForceSession(sessionHandle, value) : null;
                }
                catch (Exception)
                {
                    // Any exception while gathering contours or parameters makes Create return
                    // null instead of throwing.
                    return null;
                }
            }

            /// <summary>
            /// Appends R, polar angle, Z and radial angle for each position, in that order, which
            /// is the four-value layout the session constructor reads.
            /// </summary>
            private static void AppendContourPositions(List<double> target, List<Hi.Milling.FluteContours.SpanContourPos4d> positions)
            {
                foreach (Hi.Milling.FluteContours.SpanContourPos4d item in positions)
                {
                    target.Add(item.Polar.R);
                    target.Add(item.Polar.Angle_rad);
                    target.Add(item.Polar.Z);
                    target.Add(item.RadialAngle_rad);
                }
            }

            /// <summary>
            /// Converts one of three known cutting-parameter types into a kind code, an optional
            /// dimension array and a flat value array. Any other type, including null, gives kind
            /// 0, null arrays and false.
            /// </summary>
            private static bool TryPackCuttingPara(ICuttingPara cuttingPara, out int paraKind, out int[] paraDimensions, out double[] paraValues)
            {
                RakeFaceCuttingPara2d rakeFaceCuttingPara2d = cuttingPara as RakeFaceCuttingPara2d;
                if (rakeFaceCuttingPara2d != null)
                {
                    // Kind 1 is the 2D rake-face form: shear and ploughing coefficients, cutting
                    // then normal, four values in all.
                    paraKind = 1;
                    paraDimensions = null;
                    paraValues = new double[4]
                    {
                    rakeFaceCuttingPara2d.ShearCuttingCoefficient,
                    rakeFaceCuttingPara2d.ShearNormalCoefficient,
                    rakeFaceCuttingPara2d.PloughingCuttingCoefficient,
                    rakeFaceCuttingPara2d.PloughingNormalCoefficient
                    };
                    return true;
                }
                RakeFaceCuttingPara3d rakeFaceCuttingPara3d = cuttingPara as RakeFaceCuttingPara3d;
                if (rakeFaceCuttingPara3d != null)
                {
                    // Kind 2 is the 3D rake-face form: edge, cutting and normal coefficients for
                    // shear and then for ploughing, six values in all.
                    paraKind = 2;
                    paraDimensions = null;
                    paraValues = new double[6]
                    {
                    rakeFaceCuttingPara3d.ShearEdgeCoeff,
                    rakeFaceCuttingPara3d.ShearCuttingCoefficient,
                    rakeFaceCuttingPara3d.ShearNormalCoefficient,
                    rakeFaceCuttingPara3d.PloughEdgeCoeff,
                    rakeFaceCuttingPara3d.PloughingCuttingCoefficient,
                    rakeFaceCuttingPara3d.PloughingNormalCoefficient
                    };
                    return true;
                }
                ProfileMillingParaMap profileMillingParaMap = cuttingPara as ProfileMillingParaMap;
                if (profileMillingParaMap != null)
                {
                    int fluteFormNum = profileMillingParaMap.FluteFormNum;
                    int sideYParaNum = profileMillingParaMap.SideYParaNum;
                    int sideZParaNum = profileMillingParaMap.SideZParaNum;
                    // Kind 5 sends four dimensions: flute forms, side Y count, side Z count, and 1
                    // or 0 for whether the upper side is contained.
                    paraKind = 5;
                    paraDimensions = new int[4] { fluteFormNum, sideYParaNum, sideZParaNum, profileMillingParaMap.IsUpperSideContained ? 1 : 0 };
                    // Three values per vector: all side vectors, one bottom vector per flute form,
                    // and one plough vector. For example, 2 flute forms with 3 × 4 side grids give
                    // (24 + 2) × 3 + 3 = 81 values.
                    paraValues = new double[(fluteFormNum * sideYParaNum * sideZParaNum + fluteFormNum) * 3 + 3];
                    int offset = 0;
                    for (int i = 0; i < fluteFormNum; i++)
                    {
                        for (int j = 0; j < sideYParaNum; j++)
                        {
                            for (int k = 0; k < sideZParaNum; k++)
                            {
                                // Side vectors are written with the Z index varying fastest, then
                                // Y, then flute form. The native side must read them in that
                                // order.
                                offset = ForceSession.WriteVector(paraValues, offset, profileMillingParaMap.SideShearParas[i, j, k]);
                            }
                        }
                    }
                    for (int l = 0; l < fluteFormNum; l++)
                    {
                        offset = ForceSession.WriteVector(paraValues, offset, profileMillingParaMap.BottomShearParas[l]);
                    }
                    // The plough vector fills the last three slots, so the return offset is not
                    // needed.
                    ForceSession.WriteVector(paraValues, offset, profileMillingParaMap.PloughPara);
                    return true;
                }
                // Both out arrays are null here, and callers stop on the false result before
                // reading them.
                paraKind = 0;
                paraDimensions = null;
                paraValues = null;
                return false;
            }

            /// <summary>
            /// Writes x, y, z at offset and returns offset + 3, so repeated calls fill consecutive
            /// triples.
            /// </summary>
            private static int WriteVector(double[] target, int offset, vec3d_t vector)
            {
                target[offset] = vector.x;
                target[offset + 1] = vector.y;
                target[offset + 2] = vector.z;
                return offset + 3;
            }
        }

        /// <summary>
        /// Holds one step's engagement results: bounds, depth, width, the serialized engagement
        /// luggage and the geometry products that own the native engagement. The parsed engagement
        /// is created lazily from the luggage. Dispose releases the products and with them the
        /// handle returned by ReadEngagementHandle.
        /// </summary>
        internal sealed class EngagementPayload : IDisposable
        {
            private readonly box3d_t bounds;

            private readonly double depth;

            private readonly double width;

            /// <summary>
            /// Serialized engagement bytes. They may be null, in which case no engagement can be
            /// resolved.
            /// </summary>
            private readonly byte[] luggage;

            private readonly int luggageByteCount;

            private readonly GeomStepProducts products;

            /// <summary>
            /// The parsed engagement, created on first request and reused afterwards. It is the
            /// only field written after construction.
            /// </summary>
            private LayerMillingEngagement engagement;

            internal box3d_t ReadBounds()
            {
                return this.bounds;
            }

            internal double ReadDepth()
            {
                return this.depth;
            }

            internal double ReadWidth()
            {
                return this.width;
            }

            internal byte[] ReadLuggage()
            {
                return this.luggage;
            }

            internal int ReadLuggageByteCount()
            {
                return this.luggageByteCount;
            }

            internal bool HasLuggage()
            {
                return this.ReadLuggage() != null;
            }

            /// <summary>
            /// Returns zero when there are no products, so callers must check for IntPtr.Zero
            /// before passing it to native code.
            /// </summary>
            internal IntPtr ReadEngagementHandle()
            {
                return this.products?.EngagementHandle ?? IntPtr.Zero;
            }

            internal EngagementPayload(GeomStepProducts products, box3d_t bounds, double depth, double width, byte[] luggage, int luggageByteCount)
            {
                this.products = products;
                this.bounds = bounds;
                this.depth = depth;
                this.width = width;
                this.luggage = luggage;
                this.luggageByteCount = luggageByteCount;
            }

            /// <summary>
            /// Parses the luggage into an engagement once and then returns the same object. It
            /// returns null when there is no luggage.
            /// </summary>
            internal LayerMillingEngagement ResolveEngagement()
            {
                LayerMillingEngagement layerMillingEngagement = Volatile.Read(ref this.engagement);
                if (layerMillingEngagement != null)
                {
                    return layerMillingEngagement;
                }
                if (this.ReadLuggage() == null)
                {
                    return null;
                }
                LayerMillingEngagement layerMillingEngagement2 = StepLuggageBytes.ParseLayerMillingEngagement(this.ReadLuggage());
                // Two threads may both parse the luggage, but CompareExchange publishes only the
                // first result, and the loser returns the winner's instance. All callers therefore
                // share one engagement object.
                return Interlocked.CompareExchange(ref this.engagement, layerMillingEngagement2, null) ?? layerMillingEngagement2;
            }

            /// <summary>
            /// Disposing the products invalidates the handle from ReadEngagementHandle, so no
            /// native call may use that handle afterwards.
            /// </summary>
            public void Dispose()
            {
                this.products?.Dispose();
            }
        }

        /// <summary>
        /// The single cached contour: its Z array and its R array, built by CachedContourArrays.
        /// </summary>
        private sealed class ContourCache
        {
            internal readonly double[][] contourArrays;

            internal ContourCache(double[][] contourArrays)
            {
                this.contourArrays = contourArrays;
            }

            /// <summary>
            /// Matches only when the count and every value are identical.
            /// </summary>
            internal bool MatchesContour(List<PairZr> pairs)
            {
                double[] zValues = this.contourArrays[0];
                double[] rValues = this.contourArrays[1];
                if (pairs.Count != zValues.Length)
                {
                    return false;
                }
                for (int i = 0; i < zValues.Length; i++)
                {
                    // Compares raw bit patterns instead of using ==. NaN therefore matches the
                    // same NaN, while 0.0 and -0.0 count as different, and the cache is never
                    // reused for a contour that is not bit-identical.
                    if (BitConverter.DoubleToInt64Bits(pairs[i].Z) != BitConverter.DoubleToInt64Bits(zValues[i]) || BitConverter.DoubleToInt64Bits(pairs[i].R) != BitConverter.DoubleToInt64Bits(rValues[i]))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Owns one native thermal session describing the cutter's flute layers, materials, shank
        /// sections and coating. It records the layer and contour counts that the state's
        /// temperature lists must match in TryRunThermal.
        /// </summary>
        internal sealed class ThermalSession
        {
            private IntPtr handle;

            /// <summary>
            /// The number of flute thermal layers plus one, as set in CreateThermalSession. This is
            /// the required length of the flute temperature list.
            /// </summary>
            private readonly int layerCount;

            /// <summary>
            /// The number of shank Z/R sections, which is 0 when the cutter has none. It fixes the
            /// required length of the shank temperature list.
            /// </summary>
            private readonly int contourCount;

            internal IntPtr ReadHandle()
            {
                return this.handle;
            }

            private void WriteHandle(IntPtr value)
            {
                this.handle = value;
            }

            internal int ReadLayerCount()
            {
                return this.layerCount;
            }

            internal int ReadContourCount()
            {
                return this.contourCount;
            }

            private ThermalSession(IntPtr handle, int layerCount, int contourCount)
            {
                this.WriteHandle(handle);
                this.layerCount = layerCount;
                this.contourCount = contourCount;
            }

            /// <summary>
            /// Deletes the native thermal session once when the object is collected.
            /// TryRunThermal's GC.KeepAlive stops this from running during a step.
            /// </summary>
            ~ThermalSession()
            {
                if (this.ReadHandle() != IntPtr.Zero)
                {
                    MillingThermalSessionDelete(this.ReadHandle());
                    this.WriteHandle(IntPtr.Zero);
                }
            }

            /// <summary>
            /// Builds the thermal session from the flute layers, a deduplicated material table, the
            /// shank section, insert data and rake-face parameters. It returns null on zero flutes,
            /// a missing material, missing thermal constants or wear curves, a zero handle, or any
            /// exception.
            /// </summary>
            internal static ThermalSession CreateThermalSession(MillingCutter cutter, IMachiningTool machiningTool, ICuttingPara cuttingPara, MillingToolPhysicsPack physicsPack)
            {
                try
                {
                    int fluteNum = ((IGetFluteNum)machiningTool).GetFluteNum();
                    if (fluteNum == 0)
                    {
                        return null;
                    }
                    CutterMaterial fluteMaterial = cutter.FluteMaterial;
                    IStructureMaterial shankMaterial = cutter.ShankMaterial;
                    if (fluteMaterial == null || shankMaterial == null)
                    {
                        return null;
                    }
                    if (!fluteMaterial.HasThermalConstants || !shankMaterial.HasThermalConstants)
                    {
                        return null;
                    }
                    // The flute needs at least one thermal layer. Each layer contributes its
                    // length and an index into the material table.
                    List<ThermalLayer1D> fluteThermalLayerList = cutter.GetFluteThermalLayerList();
                    if (fluteThermalLayerList == null || fluteThermalLayerList.Count == 0)
                    {
                        return null;
                    }
                    // The material table holds each distinct material once, compared by reference.
                    // For example, layers made of A, B, A give the table [A, B] and indices [0, 1,
                    // 0].
                    List<CutterMaterial> materials = new List<CutterMaterial>();
                    int[] layerMaterialIndices = new int[fluteThermalLayerList.Count];
                    double[] layerLengths = new double[fluteThermalLayerList.Count];
                    for (int i = 0; i < fluteThermalLayerList.Count; i++)
                    {
                        ThermalLayer1D thermalLayer1D = fluteThermalLayerList[i];
                        CutterMaterial cutterMaterial = thermalLayer1D.Material as CutterMaterial;
                        // A layer whose material is not a cutter material, or has no thermal
                        // constants, makes the whole session unbuildable.
                        if (cutterMaterial == null)
                        {
                            return null;
                        }
                        if (!cutterMaterial.HasThermalConstants)
                        {
                            return null;
                        }
                        layerLengths[i] = thermalLayer1D.Length_mm;
                        int materialIndex = materials.FindIndex((CutterMaterial candidate) => object.ReferenceEquals(candidate, cutterMaterial));
                        if (materialIndex < 0)
                        {
                            materialIndex = materials.Count;
                            materials.Add(cutterMaterial);
                        }
                        layerMaterialIndices[i] = materialIndex;
                    }
                    // The coating and base materials are looked up in the same table and appended
                    // if absent, so their indices always refer to valid entries.
                    CutterMaterial surfaceMaterial = cutter.SurfaceMaterial;
                    if (surfaceMaterial == null)
                    {
                        return null;
                    }
                    int coatingMaterialIndex = materials.FindIndex((CutterMaterial candidate) => object.ReferenceEquals(candidate, surfaceMaterial));
                    if (coatingMaterialIndex < 0)
                    {
                        coatingMaterialIndex = materials.Count;
                        materials.Add(surfaceMaterial);
                    }
                    int baseMaterialIndex = materials.FindIndex((CutterMaterial candidate) => object.ReferenceEquals(candidate, fluteMaterial));
                    if (baseMaterialIndex < 0)
                    {
                        baseMaterialIndex = materials.Count;
                        materials.Add(fluteMaterial);
                    }
                    // Three constants per material, in table order: conductivity, density and heat
                    // capacity.
                    double[] materialConstants = new double[materials.Count * 3];
                    int[] hardnessCounts = new int[materials.Count];
                    int[] wearCounts = new int[materials.Count];
                    List<double> hardnessValues = new List<double>();
                    List<double> wearValues = new List<double>();
                    for (int j = 0; j < materials.Count; j++)
                    {
                        CutterMaterial cutterMaterial = materials[j];
                        materialConstants[j * 3] = cutterMaterial.HeatConductivity_WdmmK;
                        materialConstants[j * 3 + 1] = cutterMaterial.Density_gdmm3;
                        materialConstants[j * 3 + 2] = cutterMaterial.HeatCapacity_JdgK;
                        // Every material in the table must have wear curves. One material without
                        // them makes the whole session null.
                        if (!cutterMaterial.HasWearCurves)
                        {
                            return null;
                        }
                        // The curves are flattened as (temperature, hardness) and (X, Y) pairs,
                        // with per-material counts so the native side can split the combined
                        // arrays.
                        hardnessCounts[j] = cutterMaterial.TemperatureVsHardnessCurve.Count;
                        foreach (TemperatureVsHardness item in cutterMaterial.TemperatureVsHardnessCurve)
                        {
                            hardnessValues.Add(item.Temperature_K);
                            hardnessValues.Add(item.VickerHardness_Ndmm2);
                        }
                        wearCounts[j] = cutterMaterial.TemperatureVsWearCoefficientCurve.Count;
                        foreach (vec2d_t item2 in cutterMaterial.TemperatureVsWearCoefficientCurve)
                        {
                            wearValues.Add(item2.X);
                            wearValues.Add(item2.Y);
                        }
                    }
                    // Shank sections are sent as Z, R pairs. With no sections the array stays null
                    // and the count is 0.
                    List<PairZr> shankSection = cutter.GetShankSectionZrList();
                    int shankSectionCount = shankSection?.Count ?? 0;
                    double[] shankSectionValues = null;
                    if (shankSectionCount > 0)
                    {
                        shankSectionValues = new double[shankSectionCount * 2];
                        for (int j = 0; j < shankSectionCount; j++)
                        {
                            shankSectionValues[j * 2] = shankSection[j].Z;
                            shankSectionValues[j * 2 + 1] = shankSection[j].R;
                        }
                    }
                    // Only insert-end cutters send an insert coating volume and a coating layer
                    // count. For other cutters both stay 0.
                    bool flag = cutter.IntegralMode == MillingCutter.IntegralModeEnum.InsertEnd;
                    int coatingLayerNum = 0;
                    double sumInsertCoatingVolume_mm = 0.0;
                    if (flag)
                    {
                        // Mass divided by density gives a volume, which is then divided by the
                        // insert thickness. For example, 2 g at 0.01 g/mm³ with 4 mm thickness
                        // gives 200 / 4 = 50.
                        sumInsertCoatingVolume_mm = cutter.SumInsertMass_g / fluteMaterial.Density_gdmm3 / cutter.InsertThickness_mm;
                        coatingLayerNum = cutter.CoatingLayerList?.Count ?? 0;
                    }
                    // A finite fake rake angle from the pack takes priority. Otherwise the
                    // cutter's mean span angle is used. The force session instead falls back to 0.
                    double fakeRakeAngle_rad = double.IsFinite(physicsPack.FakeRakeAngle_rad) ? physicsPack.FakeRakeAngle_rad : cutter.GetMeanSpanAngle();
                    // With no cutting parameters there is no rake-face form. The shear angle is
                    // then sent as NaN with flag 0, and both coefficients are sent as 0.0.
                    RakeFaceCuttingPara3d rakeFaceCuttingPara3d = ((cuttingPara != null) ? CuttingParaUtil.ToRakeFaceCuttingPara(cuttingPara) : ((RakeFaceCuttingPara3d)null));
                    bool hasRakeFaceCuttingPara = rakeFaceCuttingPara3d != null;
                    double value = ((!hasRakeFaceCuttingPara) ? double.NaN : cutter.GetRakeFaceShearAngle((ICuttingPara)rakeFaceCuttingPara3d));
                    // Sends every array with its count. The indices, table size and counts must
                    // agree with the arrays built above, or the native side reads past their ends.
                    nint sessionHandle = MillingThermalSessionNew(fluteNum, fakeRakeAngle_rad, cutter.ReliefAngle_rad, fluteMaterial.MeltingTemperature_K, fluteThermalLayerList.Count, layerLengths, layerMaterialIndices, materials.Count, materialConstants, hardnessCounts, hardnessValues.ToArray(), wearCounts, wearValues.ToArray(), baseMaterialIndex, coatingMaterialIndex, shankSectionCount, shankSectionValues, shankMaterial.HeatConductivity_WdmmK, shankMaterial.Density_gdmm3, shankMaterial.HeatCapacity_JdgK, flag ? 1 : 0, coatingLayerNum, sumInsertCoatingVolume_mm, cutter.HoneRadius_um, value, hasRakeFaceCuttingPara ? 1 : 0, rakeFaceCuttingPara3d?.PloughingCuttingCoefficient ?? 0.0, rakeFaceCuttingPara3d?.ShearCuttingCoefficient ?? 0.0);
                    // The layer count is stored as the layer total plus one, which is what
                    // TryRunThermal requires of the flute temperature list.
                    return (sessionHandle != IntPtr.Zero) ? new ThermalSession(sessionHandle, fluteThermalLayerList.Count + 1, shankSectionCount) : null;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The force step input, passed by ref to the native force functions. The static
        /// constructor checks its 336-byte layout. The two leading buffers each receive a whole
        /// transform matrix. MakeForceInput fills the remaining fields according to its own
        /// mapping, not according to their names.
        /// </summary>
        internal unsafe struct ForceStepInput
        {
            /// <summary>
            /// Receives the previous transform as raw memory, 16 doubles (128 bytes).
            /// </summary>
            public fixed double firstPadding[16];

            public fixed double secondPadding[16];

            public double spindleRate;

            public double toolRadius;

            public double reliefAngle;

            public double helixAngle;

            public double feedRate;

            public int fluteCount;

            public int sideCount;

            public int shearLayers;

            public int samplePoints;

            public long stepCount;

            public long iterations;

            public long lengthTicks;
        }

        /// <summary>
        /// A 112-byte record layout checked by the static constructor, for the native record step
        /// function.
        /// </summary>
        internal struct ForceStepRecord
        {
            public double initialTemperature;

            public double initialSpeed;

            public double initialDepth;

            public double initialWidth;

            public double shearAngle;

            public double shearStress;

            public double rakeAngle;

            public double clearanceAngle;

            public double bottomLength;

            public double sideLength;

            public double forceMagnitude;

            public double forceDirection;

            public double energyRate;

            public int contourCount;

            public int fluteTotal;
        }

        /// <summary>
        /// Thermal step input, passed by ref to the native thermal step and filled in
        /// TryRunThermal.
        /// </summary>
        internal struct ThermalStepInput
        {
            public double spindleSpeed;

            public double stepDuration;

            public double ambientHeat;

            public double convectionCoefficient;

            public double coolantTemperature;

            public double radiusInput;

            public double heatConductivity;

            public double density;

            public double heatCapacity;

            public double contactArea;

            public double touchRatio;

            public double uncutThickness;

            public double plasticDepth;

            public double chipThickness;

            public double frictionPower;

            public double axialPower;

            public double chipMass;

            public double chipPowerRatio;

            public double rakeContactArea;

            public double chipHeatFraction;

            public double cutterBodyTemperature;

            public double cutterSurfaceTemperature;

            public double previousTemperature;

            public double previousHeatFlux;

            public double craterWear;

            public double flankWidth;

            public double craterWearSnapshot;

            public double flankDepth;

            public int contactFlag;

            public int reservedFlag;
        }

        /// <summary>
        /// Output of the native force step. TryComputeMillingForceCore copies its fields into the
        /// brief's properties in declaration order, and uses the last three as the primary,
        /// secondary and tertiary engagement values.
        /// </summary>
        internal struct ForceStepResult
        {
            public double forceAxial;

            public double forceAxialRate;

            public double forceRadial;

            public double forceRadialRate;

            public double forceTangential;

            public double forceTangentialRate;

            public double torqueMean;

            public double torqueRate;

            public double powerMean;

            public double powerRate;

            public double energyTotal;
        }

        /// <summary>
        /// Output of the native thermal step. TryRunThermal writes its fields back into the
        /// sequence state, and shankCount decides whether a shank list is kept.
        /// </summary>
        internal struct ThermalStepResult
        {
            public double cutterBodyTemperatureOut;

            public double cutterSurfaceTemperatureOut;

            public double workpieceSurfaceTemperature;

            public double chipTemperature;

            public double fluteHardnessDrop;

            public double flankRate;

            public double instantCraterWear;

            public double accumulatedCraterWear;

            public double reservedValue;

            public double accumulatedFlankDepth;

            public double accumulatedFlankWidth;

            public int warningFlag;

            public int reservedCode;

            public int shankCount;

            public int reservedIndex;
        }

        /// <summary>
        /// Native entry points in core.dll. Managed arrays are marshalled as pointers to their
        /// first element, and the count arguments next to them tell the native side how far it may
        /// read.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "milling_physics_session__new")]
        private static extern IntPtr MillingPhysicsSessionNew(double p0, double p1, double p2, double p3, int p4, int[] p5, double[] p6, double[] p7, int[] p8, double[] p9, int p10, int[] p11, int p12, double[] p13, int p14);

        [DllImport("core.dll", EntryPoint = "milling_physics_session__delete")]
        private static extern void MillingPhysicsSessionDelete(IntPtr p0);

        /// <summary>
        /// Engagement handles created from bytes or contours must be released with
        /// MillingEngagementDelete.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "milling_engagement__new_by_bytes")]
        internal static extern IntPtr MillingEngagementNewByBytes(byte[] p0, int p1);

        [DllImport("core.dll", EntryPoint = "milling_engagement__delete")]
        internal static extern void MillingEngagementDelete(IntPtr p0);

        [DllImport("core.dll", EntryPoint = "milling_engagement__get_bytes_size")]
        internal static extern int MillingEngagementGetBytesSize(IntPtr p0);

        [DllImport("core.dll", EntryPoint = "milling_engagement__get_bytes")]
        internal static extern void MillingEngagementGetBytes(IntPtr p0, byte[] p1, int p2);

        [DllImport("core.dll", EntryPoint = "milling_physics__run_force_step")]
        private static extern int MillingPhysicsRunForceStep(IntPtr p0, IntPtr p1, ref ForceStepInput p2, double[] p3, double[] p4, double[] p5, out ForceStepResult p6);

        [DllImport("core.dll", EntryPoint = "milling_physics__force_division_num")]
        private static extern int MillingPhysicsForceDivisionNum(IntPtr p0, IntPtr p1, ref ForceStepInput p2, int p3);

        [DllImport("core.dll", EntryPoint = "stock_snapshot__new_by_bytes")]
        internal static extern IntPtr StockSnapshotNewByBytes(byte[] p0, int p1);

        [DllImport("core.dll", EntryPoint = "stock_snapshot__delete")]
        internal static extern void StockSnapshotDelete(IntPtr p0);

        /// <summary>
        /// [Out] makes the marshaller copy the bytes written by the native side back into the
        /// managed buffer.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "stock_snapshot__bytes")]
        internal static extern int StockSnapshotBytes(IntPtr p0, [Out] byte[] p1, int p2);

        [DllImport("core.dll", EntryPoint = "stock_oracle__inside_length")]
        internal static extern double StockOracleInsideLength(IntPtr p0, double p1, double p2, double p3, double p4, double p5, double p6, double p7, double p8, double[] p9, double[] p10, int p11);

        [DllImport("core.dll", EntryPoint = "chip_truncation__new")]
        internal static extern IntPtr ChipTruncationNew();

        [DllImport("core.dll", EntryPoint = "chip_truncation__new_by_bytes")]
        internal static extern IntPtr ChipTruncationNewByBytes(byte[] p0, int p1);

        [DllImport("core.dll", EntryPoint = "chip_truncation__bytes")]
        internal static extern int ChipTruncationBytes(IntPtr p0, [Out] byte[] p1, int p2);

        [DllImport("core.dll", EntryPoint = "chip_truncation__delete")]
        internal static extern void ChipTruncationDelete(IntPtr p0);

        [DllImport("core.dll", EntryPoint = "milling_physics__run_force_step_record")]
        private static extern int MillingPhysicsRunForceStepRecord(IntPtr p0, IntPtr p1, ref ForceStepInput p2, int p3, double p4, double[] p5, double[] p6, int p7, [Out] byte[] p8, int p9, out ForceStepRecord p10);

        [DllImport("core.dll", EntryPoint = "milling_contours__new_by_substraction")]
        internal static extern IntPtr MillingContoursNewBySubstraction(IntPtr p0, in mat4d_t workpiece_to_tool_running_16, double[] p2);

        [DllImport("core.dll", EntryPoint = "milling_contours__delete")]
        internal static extern void MillingContoursDelete(IntPtr p0);

        [DllImport("core.dll", EntryPoint = "milling_contours__get_plural_cutting_width")]
        internal static extern double MillingContoursGetPluralCuttingWidth(IntPtr p0, double p1);

        [DllImport("core.dll", EntryPoint = "milling_contours__get_projected_area")]
        internal static extern double MillingContoursGetProjectedArea(IntPtr p0, double[] p1);

        [DllImport("core.dll", EntryPoint = "milling_engagement__new_by_contours")]
        internal static extern IntPtr MillingEngagementNewByContours(IntPtr p0, int p1, double[] p2, double[] p3, int p4, in mat4d_t seq_pre_16, in mat4d_t seq_cur_16, double p7, double p8, int p9);

        /// <summary>
        /// CharSet.Ansi marshals the builder as a narrow character buffer, and the int argument
        /// gives its capacity.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "MillingForce_ToString", CharSet = CharSet.Ansi)]
        private static extern void MillingForceToString(StringBuilder p0, int p1);

        [DllImport("core.dll", EntryPoint = "milling_thermal_session__new")]
        private static extern IntPtr MillingThermalSessionNew(int p0, double p1, double p2, double p3, int p4, double[] p5, int[] p6, int p7, double[] p8, int[] p9, double[] p10, int[] p11, double[] p12, int p13, int p14, int p15, double[] p16, double p17, double p18, double p19, int p20, int p21, double p22, double p23, double p24, int p25, double p26, double p27);

        [DllImport("core.dll", EntryPoint = "milling_thermal_session__delete")]
        private static extern void MillingThermalSessionDelete(IntPtr p0);

        [DllImport("core.dll", EntryPoint = "milling_physics__run_thermal_step")]
        private static extern int MillingPhysicsRunThermalStep(IntPtr p0, ref ThermalStepInput p1, double[] p2, int p3, double[] p4, int p5, double[] p6, double[] p7, double[] p8, out ThermalStepResult p9);

        /// <summary>
        /// Process-wide counters, changed only through Interlocked and read through the Read
        /// methods.
        /// </summary>
        private static long forceCount;

        private static long thermalCount;

        private static long recordCount;

        private static long replayCount;

        private static long successCount;

        private static long failureCount;

        /// <summary>
        /// The contour cache is accessed only through Volatile.Read and Volatile.Write. It is null
        /// until the first non-empty contour is seen.
        /// </summary>
        private static ContourCache contourCache;
    }
}

namespace App.Motion
{
    internal static partial class MillingNative
    {
        /// <summary>
        /// Passes every argument, including the truncation handle and the engagement byte count,
        /// unchanged to the core routine.
        /// </summary>
        internal static bool TryComputeMillingForceWithTruncation(MillingToolPhysicsPack physicsPack, MillingCutter cutter, ICuttingPara cuttingPara, LayerMillingEngagement engagement, mat4d_t previousTransform, mat4d_t currentTransform, double arcDuration_s, double feedrate_mmds, double spindleSpeed_radds, bool isClockwise, double trialClippingHeight_mm, bool enableRelief, double clippingHeight_mm, int rotationDivisionNum, nint engagementHandle, nint secondHandle, nint truncation, nint engagementByteCount, out MillingForceBrief millingForceBrief, out MillingForceLuggage millingForceLuggage)
            => TryComputeMillingForceCore(physicsPack, cutter, cuttingPara, engagement, previousTransform, currentTransform, arcDuration_s, feedrate_mmds, spindleSpeed_radds, isClockwise, trialClippingHeight_mm, enableRelief, clippingHeight_mm, rotationDivisionNum, engagementHandle, secondHandle, truncation, engagementByteCount, out millingForceBrief, out millingForceLuggage);

        /// <summary>
        /// Runs the native force step over the engagement's binary (or <paramref name="engagementByteCount"/> bytes at <paramref name="engagementHandle"/>)
        /// and gives the brief and the per-division forces and moments on the tool-running frame.
        /// </summary>
        internal static bool TryComputeMillingForceCore(MillingToolPhysicsPack physicsPack, MillingCutter cutter, ICuttingPara cuttingPara, LayerMillingEngagement engagement, mat4d_t previousTransform, mat4d_t currentTransform, double arcDuration_s, double feedrate_mmds, double spindleSpeed_radds, bool isClockwise, double trialClippingHeight_mm, bool enableRelief, double clippingHeight_mm, int rotationDivisionNum, nint engagementHandle, nint secondHandle, nint truncation, nint engagementByteCount, out MillingForceBrief millingForceBrief, out MillingForceLuggage millingForceLuggage)
        {
            // Both outputs start as null, so every false return leaves them null.
            millingForceBrief = null;
            millingForceLuggage = null;
            // Every attempt is counted, including those that return false before any native call.
            Interlocked.Increment(ref forceCount);
            // A null session is counted as a failure.
            ForceSession session = GetForceSession(physicsPack, cutter, cuttingPara);
            if (session == null)
            {
                Interlocked.Increment(ref failureCount);
                return false;
            }
            // The engagement, when given, is serialized and preferred over the handle. Without
            // one, the handle and the caller's byte count are used.
            byte[] bytes = engagement == null ? null : Hi.Common.BinIoUtil.GetBytesWithWriter(engagement.WriteBin);
            // When neither an engagement nor a handle is available, there is nothing to send. This
            // returns false without counting a failure.
            if (bytes == null && engagementHandle == IntPtr.Zero)
            {
                return false;
            }
            // Transforms, timing, speeds, direction, clipping heights, division count and
            // truncation handle are packed into the 336-byte input struct.
            ForceStepInput input = MakeForceInput(previousTransform, currentTransform, arcDuration_s, feedrate_mmds, spindleSpeed_radds, isClockwise, trialClippingHeight_mm, enableRelief, clippingHeight_mm, rotationDivisionNum, truncation);
            // lengthTicks tells the native side how many engagement bytes to read: the serialized
            // length, or the caller's count when the handle is used.
            input.lengthTicks = bytes?.Length ?? engagementByteCount;
            // Three output buffers with one x, y, z triple per rotation division. For example, 36
            // divisions need 108 doubles each.
            double[] shear = new double[rotationDivisionNum * 3], plough = new double[rotationDivisionNum * 3], moment = new double[rotationDivisionNum * 3];
            int status;
            ForceStepResult result;
            unsafe
            {
                // Pinning the byte array stops the garbage collector from moving it while native
                // code reads it. A null array gives a null pointer, but the handle is sent in that
                // case.
                fixed (byte* blob = bytes)
                {
                    status = MillingPhysicsRunForceStep(session.ReadHandle(), bytes == null ? engagementHandle : (nint)blob, ref input, shear, plough, moment, out result);
                }
            }
            // Keeps the session object, and so its native handle, alive until the native call
            // above has returned.
            GC.KeepAlive(session);
            if (status != 0)
            {
                Interlocked.Increment(ref failureCount);
                return false;
            }
            Interlocked.Increment(ref successCount);
            // A non-positive or NaN powerMean means no cutting took place. The step then returns
            // the library's no-cut brief and luggage sized for the division count, and it still
            // counts as a success.
            if (!(result.powerMean > 0))
            {
                millingForceBrief = MillingForceBrief.NoCut(rotationDivisionNum);
                millingForceLuggage = MillingForceLuggage.NoCut(rotationDivisionNum);
                return true;
            }
            // The three buffers become per-division shear forces, plough forces and moments, each
            // in division order.
            millingForceLuggage = new MillingForceLuggage
            {
                ShearForcesOnTr = ToVectorList(shear, rotationDivisionNum),
                PloughForcesOnTr = ToVectorList(plough, rotationDivisionNum),
                MomentsToToolAboutToolTipOnToolRunningCoordinate_Nm = ToVectorList(moment, rotationDivisionNum),
            };
            // Each result field is copied into the brief property at the same position. The field
            // names of the result struct do not describe what these properties hold.
            millingForceBrief = new MillingForceBrief(rotationDivisionNum)
            {
                AvgContactEdgeLengthPerFlute_mm = result.forceAxial,
                AvgRadialForcePerFluteToTool_N = result.forceAxialRate,
                RakeFaceCycleAvgContactArea_mm2 = result.forceRadial,
                ChipVolume_mm3 = result.forceRadialRate,
                UncutChipThickness_mm = result.forceTangential,
                ChipThickness_mm = result.forceTangentialRate,
                FrictionPower_W = result.torqueMean,
                FrictionCoefficient = result.torqueRate,
            };
            // The three remaining result values are stored as the brief's primary, secondary and
            // tertiary engagement values. TryRunThermal later reads the tertiary one as
            // chipHeatFraction.
            millingForceBrief.SetPrimaryEngagement(result.powerMean);
            millingForceBrief.SetSecondaryEngagement(result.powerRate);
            millingForceBrief.SetTertiaryEngagement(result.energyTotal);
            return true;
        }

        /// <summary>Recomputes the force on the engagement binary of <paramref name="luggageByteCount"/> bytes at <paramref name="engagementHandle"/> and returns the luggage also as its binary.</summary>
        internal static bool TryRepairMillingForce(MillingToolPhysicsPack physicsPack, MillingCutter cutter, ICuttingPara cuttingPara, nint engagementHandle, int luggageByteCount, double profileRz_mm, List<PairZr> zrList, mat4d_t previousTransform, mat4d_t currentTransform, double arcDuration_s, double feedrate_mmds, double spindleSpeed_radds, bool isClockwise, double trialClippingHeight_mm, bool enableRelief, double clippingHeight_mm, int rotationDivisionNum, out MillingForceBrief millingForceBrief, out MillingForceLuggage millingForceLuggage, out double usedTrialClippingHeight_mm, out byte[] luggageBytes)
        {
            // The trial clipping height is capped at the Z of the last entry in the Z/R list. For
            // example, trial 5 with a last Z of 3.2 gives 3.2. An empty or null list leaves the
            // trial height unchanged.
            usedTrialClippingHeight_mm = zrList is { Count: > 0 } ? Math.Min(trialClippingHeight_mm, zrList[^1].Z) : trialClippingHeight_mm;
            luggageBytes = null;
            // No engagement object is passed, so the core routine always reads luggageByteCount
            // bytes from the handle. A zero handle fails before any native work is done.
            if (engagementHandle == IntPtr.Zero
                || !TryComputeMillingForceCore(physicsPack, cutter, cuttingPara, null, previousTransform, currentTransform, arcDuration_s, feedrate_mmds, spindleSpeed_radds, isClockwise, usedTrialClippingHeight_mm, enableRelief, clippingHeight_mm, rotationDivisionNum, engagementHandle, IntPtr.Zero, IntPtr.Zero, luggageByteCount, out millingForceBrief, out millingForceLuggage))
            {
                millingForceBrief = null;
                millingForceLuggage = null;
                return false;
            }
            // The recomputed luggage is serialized for the caller, and each successful repair
            // increments the replay counter.
            luggageBytes = Hi.Common.BinIoUtil.GetBytesWithWriter(millingForceLuggage.WriteBin);
            Interlocked.Increment(ref replayCount);
            return true;
        }

        /// <summary>The rotation division number of a step: from <paramref name="rotationStartIndex"/> up to <paramref name="rotationSpan"/>, fine enough for the narrowest engaged arc.</summary>
        internal static int FindRotationIndex(MillingToolPhysicsPack physicsPack, MillingCutter cutter, ICuttingPara cuttingPara, LayerMillingEngagement engagement, mat4d_t previousTransform, mat4d_t currentTransform, double trialClippingHeight_mm, double clippingHeight_mm, int rotationStartIndex, int rotationSpan)
        {
            // A missing session or engagement cannot be measured, so the start index is returned
            // unchanged as the division number.
            ForceSession session = GetForceSession(physicsPack, cutter, cuttingPara);
            if (session == null || engagement == null)
            {
                return rotationStartIndex;
            }
            byte[] bytes = Hi.Common.BinIoUtil.GetBytesWithWriter(engagement.WriteBin);
            // Only the transforms, clipping heights and start index matter for counting divisions.
            // Duration, feed and speed are sent as zero, and no truncation handle is given.
            ForceStepInput input = MakeForceInput(previousTransform, currentTransform, 0, 0, 0, false, trialClippingHeight_mm, false, clippingHeight_mm, rotationStartIndex, IntPtr.Zero);
            // The start index and the span travel in samplePoints and stepCount. The native
            // function searches from the start up to the span.
            input.samplePoints = rotationStartIndex;
            input.stepCount = rotationSpan;
            input.lengthTicks = bytes.Length;
            int n;
            unsafe
            {
                fixed (byte* blob = bytes)
                {
                    // Passes the minimum division count the narrowest engaged arc must receive.
                    // The native result is returned as it is.
                    n = MillingPhysicsForceDivisionNum(session.ReadHandle(), (nint)blob, ref input, MinEngagedArcDivisionNum);
                }
            }
            GC.KeepAlive(session);
            return n;
        }

        /// <summary>Divisions the narrowest engaged arc holds at least.</summary>
        internal const int MinEngagedArcDivisionNum = 4;

        /// <summary>
        /// Uses the pack's finite fake rake angle as the cutting angle, or 0 when it is not finite,
        /// together with the pack's setup angle.
        /// </summary>
        static ForceSession GetForceSession(MillingToolPhysicsPack physicsPack, MillingCutter cutter, ICuttingPara cuttingPara)
        {
            double rake_rad = double.IsFinite(physicsPack.FakeRakeAngle_rad) ? physicsPack.FakeRakeAngle_rad : 0;
            // The session comes from physicsPack.GetBeamState, which is given a factory that calls
            // ForceSession.Create. That factory may return null, which callers treat as failure.
            return physicsPack.GetBeamState(() => ForceSession.Create(cutter, cuttingPara, rake_rad, physicsPack.SetupAngle_rad));
        }

        /// <summary>
        /// Builds the native force input. Values go into fields whose names do not match them:
        /// trial clipping height into toolRadius, clipping height into reliefAngle, arc duration
        /// into helixAngle, division count into fluteCount, direction and relief flags into
        /// sideCount and shearLayers as 1 or 0, and the truncation handle into iterations.
        /// </summary>
        static unsafe ForceStepInput MakeForceInput(mat4d_t previousTransform, mat4d_t currentTransform, double arcDuration_s, double feedrate_mmds, double spindleSpeed_radds, bool isClockwise, double trialClippingHeight_mm, bool enableRelief, double clippingHeight_mm, int rotationDivisionNum, nint truncation)
        {
            ForceStepInput input = new ForceStepInput
            {
                spindleRate = spindleSpeed_radds,
                toolRadius = trialClippingHeight_mm,
                reliefAngle = clippingHeight_mm,
                helixAngle = arcDuration_s,
                feedRate = feedrate_mmds,
                fluteCount = rotationDivisionNum,
                sideCount = isClockwise ? 1 : 0,
                shearLayers = enableRelief ? 1 : 0,
                iterations = truncation,
            };
            *(mat4d_t*)input.firstPadding = previousTransform;
            *(mat4d_t*)input.secondPadding = currentTransform;
            // The struct is returned by value. The matrices live inside its fixed buffers, so the
            // copy carries them too.
            return input;
        }
    }
}
