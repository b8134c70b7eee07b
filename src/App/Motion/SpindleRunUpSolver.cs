/*
 * Models how a spindle's rotational speed responds to cutting load and run-up. It integrates
 * kinetic energy against torque and power curves to give per-step speed ratios, angles and energy
 * figures. SpindleCurves turns a spindle capability into interpolated torque and power curves
 * keyed by revolutions. SolveStep expands a ForceProfile into per-sample load torques, scales them
 * to the step's axial power and runs SimulateSpindleRotation, which fills a SpindleTrace with
 * time, speed, angle and load-work samples; SolveSpindleLimit reads such a trace and bisects on an
 * energy drain. The remaining helpers give ratios, ramp factors and guarded divisions, with NaN,
 * infinity and fixed floors standing for missing or excessive load.
 */
using static Hi.Common.Collections.ListUtil;

using App.Localization;
using Hi.Geom;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.Milling;
using Hi.MillingForces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Motion;

internal static class SpindleRunUpSolver {
    /// <summary>
    /// The lowest speed fraction the solvers allow: 1% of nominal. ClampSpeedRatio,
    /// ComputeRampRatio and both simulations clamp to it, so at a nominal 1000 rad/s the spindle
    /// never drops below 10 rad/s and its energy never below 0.0001 of nominal energy.
    /// </summary>
    internal const double SpeedFloorRatio = 0.01;
    /// <summary>
    /// Ratio that ComputeMinimumRatio starts from when it receives a NaN ratio.
    /// </summary>
    internal const double DefaultSpeedRatio = 0.9;
    /// <summary>
    /// Share of capacity in ComputeMinimumRatio: demand is compared with 20% of capacity, so demand
    /// 30 against capacity 100 asks for a ratio of at least 1.5.
    /// </summary>
    internal const double SpeedAllowanceFactor = 0.2;
    internal const double TorqueFloorRatio = 0.01;
    internal const double CutFloorRatio = 0.01;
    internal const double PowerFloorRatio = 0.01;
    /// <summary>
    /// Upper bound on midpoint steps in SimulateRunUp, whatever its energy estimate asks for.
    /// </summary>
    internal const int MaxIntegrationSteps = 256;
    internal const int RampSubdivisions = 4;
    /// <summary>
    /// Largest fraction of kinetic energy, or of the energy at 10% nominal speed if that is larger,
    /// that one RK4 step in SimulateSpindleRotation may change.
    /// </summary>
    internal const double StepErrorTolerance = 0.02;
    /// <summary>
    /// Number of equal depth steps SolveSpindleLimit scans before it bisects.
    /// </summary>
    internal const int ScanSegmentCount = 64;
    /// <summary>
    /// Relative tolerance for ending the rotation loop, for treating net power as zero, and for the
    /// width of the depth bisection.
    /// </summary>
    internal const double ConvergenceTolerance = 1e-12;
    /// <summary>
    /// Margin ComputeRampRatio puts on demand over capacity.
    /// </summary>
    internal const double RampSafetyFactor = 1.1;
    internal const ContourScaling DefaultContourScaling = ContourScaling.Unscaled;
    internal const string RotorInertiaErrorMessage = "The rotor inertia cannot be derived from the spindle capability: its shortest-duration torque contour reaches no speed above zero or holds a torque that is not above zero, or \"Full-Power Run-Up Duration\" (SpindleCapability.SpindleRunUpDuration_s in the API) on Thermal / Energy is not a finite number above zero. The spindle speed under load and the spindle speed deviation read NaN, and the spindle slowdown endpoint ratio reads infinity on the steps whose cut exceeds what the spindle gives at the commanded speed — correct the torque contour or \"Full-Power Run-Up Duration\" and recompute (the node shows while Show Physics Options is on).";
    internal const string SpeedUnderLoadErrorMessage = "The spindle speed under load could not be computed on some steps, so the spindle speed under load, the spindle speed deviation and the spindle slowdown endpoint ratio read NaN on them: ";

    /// <summary>
    /// Each thread keeps its own reusable trace for SolveStep, so concurrent calls do not share
    /// arrays; a later SolveStep on the same thread overwrites the samples of the earlier one.
    /// </summary>
    [ThreadStatic]
    private static SpindleTrace cachedTrace;

    /// <summary>
    /// Zero means no spindle load: a rapid move, a missing brief, power left out, or a step without
    /// cut. Null means the brief exists but is not computed yet, so the load is unknown. Otherwise
    /// the result is the absolute axial power in watts.
    /// </summary>
    internal static double? GetStepAxialPower(MachineMotionStep step, MillingForceBrief brief, bool includePower) {
        if (step.IsRapid || brief == null || !includePower || brief.IsNoCut) {
            return 0d;
        }
        if (!brief.GetComputedFlag()) {
            return null;
        }
        return brief.GetAbsAxialPower_W();
    }

    /// <summary>
    /// Only Scaled uses the factor; callers divide power by the result, so Unscaled leaves power as
    /// it is.
    /// </summary>
    private static double GetScalingFactor(ContourScaling scaling, double factor) {
        if (scaling != ContourScaling.Scaled) {
            return 1d;
        }
        return factor;
    }

    /// <summary>
    /// Derives the spindle state at the start of a step. Off-cut or with a NaN ratio the spindle is
    /// at full speed, and so is a load ratio at or under the 1% floor whose power fits the capacity
    /// at nominal speed. During run-up the spindle accelerates without load from ratio × nominal
    /// for the run-up time. Otherwise the given ratio stands, and the slowdown ratio falls back to
    /// it when it is not finite.
    /// </summary>
    internal static SpindleState ComputeSpindleState(SpindleCurves curves, double nominalSpeed, double ratio, double angle, double slowdownRatio, bool isCutting, double? axialPower, bool isRunUp, TimeSpan runUpTime, ContourScaling scaling = DefaultContourScaling, double scalingFactor = 1d) {
        double nominal = nominalSpeed;
        // A non-finite start angle restarts from zero so the modulo below stays finite.
        double startAngle = double.IsFinite(angle) ? angle : 0d;
        if (!isCutting || double.IsNaN(ratio)) {
            return new SpindleState(1d, startAngle, 1d, 0);
        }
        double loadRatio = ratio;
        double slowdown = double.IsFinite(slowdownRatio) ? slowdownRatio : loadRatio;
        if (axialPower.HasValue) {
            double power = axialPower.GetValueOrDefault();
            if (loadRatio <= SpeedFloorRatio && power / GetScalingFactor(scaling, scalingFactor) <= curves.GetPowerCapacity(nominal)) {
                return new SpindleState(1d, startAngle, 1d, 0);
            }
        }
        if (isRunUp && runUpTime > TimeSpan.Zero) {
            // Load power is zero here, so the run-up uses the curves' full available power; the
            // returned Energy field holds the angle turned in radians, which is added to the start
            // angle modulo 2π.
            RunUpStep step = SimulateRunUp(curves, nominal, loadRatio * nominal, 0d, runUpTime.TotalSeconds);
            loadRatio = ClampSpeedRatio(step.Speed, nominal);
            // Load and slowdown ratios both become the clamped end speed ratio, e.g. 600 rad/s of
            // a nominal 1000 gives 0.6.
            return new SpindleState(loadRatio, (startAngle + step.Energy) % (2d * double.Pi), loadRatio, step.Steps);
        }
        return new SpindleState(loadRatio, startAngle, slowdown, 0);
    }

    /// <summary>
    /// Scales demand by 1.1 over capacity and clamps to [0.01, 1]: demand 40 and capacity 100 give
    /// 0.44, demand 95 gives 1.045 and so 1. A zero, negative, NaN or infinite capacity gives the
    /// floor, and the negated comparisons also send a NaN ratio to the floor.
    /// </summary>
    internal static double ComputeRampRatio(double demand, double capacity) {
        if (!(capacity > 0d) || !double.IsFinite(capacity)) {
            return SpeedFloorRatio;
        }
        double ratio = RampSafetyFactor * demand / capacity;
        if (!(ratio > SpeedFloorRatio)) {
            return SpeedFloorRatio;
        }
        if (!(ratio >= 1d)) {
            return ratio;
        }
        return 1d;
    }

    /// <summary>
    /// Returns how far the cut is held back on a step. Skipped ramps, idle steps, NaN ratios and
    /// ratios at the floor give no factor. The slowdown comes from ComputeSpindleState without
    /// axial power, so its full-speed shortcut for light power never applies here.
    /// </summary>
    internal static RampFactor ComputeRampFactor(SpindleCurves curves, double nominalSpeed, double ratio, double angle, double slowdownRatio, bool isCutting, bool isRunUp, TimeSpan runUpTime, bool skipRamp, double demand, double capacity) {
        if (skipRamp || !isCutting || double.IsNaN(ratio) || ratio <= SpeedFloorRatio) {
            return new RampFactor(1d, false);
        }
        double slowdown = ComputeSpindleState(curves, nominalSpeed, ratio, angle, slowdownRatio, true, null, isRunUp, runUpTime, DefaultContourScaling, 1d).SlowdownRatio;
        // A slowdown of 1 or more, or NaN, means the spindle keeps its speed.
        if (!(slowdown < 1d)) {
            return new RampFactor(1d, false);
        }
        double ramp = ComputeRampRatio(demand, capacity);
        // When demand with the 1.1 margin reaches capacity, the factor stays 1 but IsLimited is
        // set.
        if (ramp >= 1d) {
            return new RampFactor(1d, true);
        }
        // The larger of slowdown and ramp ratio wins: slowdown 0.6 with ramp 0.44 gives 0.6, while
        // slowdown 0.3 with ramp 0.44 gives 0.44.
        double factor = slowdown < ramp ? ramp : slowdown;
        // A factor that rounds to 1 in single precision, such as 0.99999999, is reported as
        // exactly 1.
        if ((float)factor != 1f) {
            return new RampFactor(factor, false);
        }
        return new RampFactor(1d, false);
    }

    /// <summary>
    /// Speed ratio clamped to [0.01, 1]: with nominal 1000, a speed of 5 gives 0.01, 500 gives 0.5
    /// and 1200 gives 1. A NaN speed fails both tests and returns NaN.
    /// </summary>
    internal static double ClampSpeedRatio(double speed, double nominalSpeed) {
        if (speed <= SpeedFloorRatio * nominalSpeed) {
            return SpeedFloorRatio;
        }
        if (speed >= nominalSpeed) {
            return 1d;
        }
        return speed / nominalSpeed;
    }

    /// <summary>
    /// Load over capacity × speed: load 500, capacity 10 and speed 100 give 0.5. A zero, negative
    /// or NaN speed gives NaN.
    /// </summary>
    internal static double ComputeCutRatio(double load, double capacity, double speed) {
        if (!(speed > 0d)) {
            return double.NaN;
        }
        double ratio = load / (capacity * speed);
        // Ratios up to just over 0.01 snap to the cut floor, and ratios within 1e-12 of 1 or above
        // snap to 1. A NaN ratio fails both tests and is returned as NaN.
        if (!(ratio <= 0.010000000000010001)) {
            if (!(ratio >= 0.999999999999)) {
                return ratio;
            }
            return 1d;
        }
        return CutFloorRatio;
    }

    /// <summary>
    /// Integrates kinetic energy E = ½Jω² against available power minus a constant load power,
    /// using midpoint steps. It returns the end speed, the steps taken, whether net power changed
    /// sign, and the angle turned. A sign change means the speed reached an equilibrium, and the
    /// bisected crossing speed is then held for the rest of the duration.
    /// </summary>
    internal static RunUpStep SimulateRunUp(SpindleCurves curves, double nominalSpeed, double startSpeed, double loadPower, double duration) {
        double nominal = nominalSpeed;
        double floorSpeed = SpeedFloorRatio * nominal;
        double inertia = curves.RotorInertia;
        double nominalEnergy = 0.5 * inertia * nominal * nominal;
        // The start speed is clamped to between 1% and 100% of nominal.
        double speed = Math.Min(Math.Max(startSpeed, floorSpeed), nominal);
        double time = duration;
        // A zero, negative or NaN duration returns at once with no angle.
        if (!(time > 0d)) {
            return new RunUpStep(speed, 0, false, 0d);
        }
        // Already at nominal with power to spare, the spindle holds nominal and turns nominal ×
        // time radians.
        if (speed >= nominal && curves.GetAvailablePower(nominal) - loadPower >= 0d) {
            return new RunUpStep(nominal, 0, false, nominal * time);
        }
        // The step count aims for at most 1% of nominal energy per step, using the larger net
        // power at the start and at nominal speed. With nominal energy 5000 J, net power 2000 W
        // and 0.5 s, 1000 J over 50 J gives 20 steps; the count stays in [1, 256].
        double estimate = Math.Ceiling(Math.Max(Math.Abs(curves.GetAvailablePower(speed) - loadPower), Math.Abs(curves.GetAvailablePower(nominal) - loadPower)) * time / (0.01 * nominalEnergy));
        int stepCount = !(estimate > 1d) ? 1 : estimate >= 256d ? MaxIntegrationSteps : (int)estimate;
        double dt = time / stepCount;
        double angle = 0d;
        for (int i = 0; i < stepCount; i++) {
            double netPower = curves.GetAvailablePower(speed) - loadPower;
            // Zero net power means a steady speed, so the rest of the time runs at that speed.
            if (netPower == 0d) {
                return new RunUpStep(speed, i + 1, false, angle + speed * (time - i * dt));
            }
            double energy = 0.5 * inertia * speed * speed;
            double midSpeed = SpeedFromEnergy(energy + 0.5 * dt * netPower, inertia, floorSpeed, nominal);
            double midPower = curves.GetAvailablePower(midSpeed) - loadPower;
            // A sign change between start and midpoint puts the equilibrium inside the half step;
            // it is bisected and held for the remaining time (time − i·dt). Math.Sign throws
            // ArithmeticException if a power value is NaN.
            if (Math.Sign(midPower) != Math.Sign(netPower)) {
                double crossing = BisectPowerCrossing(curves, loadPower, speed, midSpeed);
                return new RunUpStep(crossing, i + 1, true, angle + crossing * (time - i * dt));
            }
            // The full step uses the midpoint power, which is the second-order midpoint rule in
            // energy.
            double endSpeed = SpeedFromEnergy(energy + dt * midPower, inertia, floorSpeed, nominal);
            if (Math.Sign(curves.GetAvailablePower(endSpeed) - loadPower) != Math.Sign(netPower)) {
                double crossing = BisectPowerCrossing(curves, loadPower, speed, endSpeed);
                return new RunUpStep(crossing, i + 1, true, angle + crossing * (time - i * dt));
            }
            // Angle by Simpson's rule: the start speed, the speed after a half step driven by
            // midpoint power, and the end speed, weighted 1, 4 and 1 over 6.
            angle += dt * (speed + 4d * SpeedFromEnergy(energy + 0.5 * dt * midPower, inertia, floorSpeed, nominal) + endSpeed) / 6d;
            speed = endSpeed;
        }
        return new RunUpStep(speed, stepCount, false, angle);
    }

    /// <summary>
    /// Inverts E = ½Jω² and clamps to [floor, ceiling], so negative energy becomes the floor; J =
    /// 0.01 and E = 2000 J give about 632.5 rad/s.
    /// </summary>
    private static double SpeedFromEnergy(double energy, double inertia, double floorSpeed, double ceilingSpeed) {
        return Math.Min(Math.Max(Math.Sqrt(Math.Max(2d * energy / inertia, 0d)), floorSpeed), ceilingSpeed);
    }

    /// <summary>
    /// Halves [low, high] up to 80 times, keeping the end whose net-power sign matches the starting
    /// end, so the order of low and high does not matter; an exact zero returns at once.
    /// </summary>
    private static double BisectPowerCrossing(SpindleCurves curves, double loadPower, double low, double high) {
        int lowSign = Math.Sign(curves.GetAvailablePower(low) - loadPower);
        for (int i = 0; i < 80; i++) {
            double mid = 0.5 * (low + high);
            int sign = Math.Sign(curves.GetAvailablePower(mid) - loadPower);
            if (sign == 0) {
                return mid;
            }
            if (sign == lowSign) {
                low = mid;
            } else {
                high = mid;
            }
        }
        return 0.5 * (low + high);
    }

    /// <summary>
    /// Below nominal, net power is (accelerating torque − load torque) × speed. At or above nominal
    /// the spindle cannot speed up further, so the result is zero unless load torque × nominal
    /// exceeds holdPower, in which case it is that negative difference.
    /// </summary>
    private static double GetNetPower(SpindleCurves curves, double nominalSpeed, double holdPower, double loadTorque, double speed) {
        if (speed >= nominalSpeed) {
            return Math.Min(0d, holdPower - loadTorque * nominalSpeed);
        }
        return (curves.GetAcceleratingTorque(speed) - loadTorque) * speed;
    }

    /// <summary>
    /// Same inversion as SpeedFromEnergy, but energy is compared with precomputed bounds so the
    /// square root runs only between them; NaN energy fails both tests and yields NaN.
    /// </summary>
    private static double SpeedFromEnergyClamped(double energy, double inertia, double floorSpeed, double ceilingSpeed, double floorEnergy, double ceilingEnergy) {
        if (!(energy >= ceilingEnergy)) {
            if (!(energy <= floorEnergy)) {
                return Math.Sqrt(2d * energy / inertia);
            }
            return floorSpeed;
        }
        return ceilingSpeed;
    }

    /// <summary>
    /// One fourth-order Runge–Kutta step on kinetic energy, with net power as its rate. The stages
    /// sit at a half, a half and a full step, and each turns its energy into a speed before power
    /// is evaluated there. The angle uses the same 1, 2, 2, 1 weights on the stage speeds. The
    /// power argument must be the net power at the start speed.
    /// </summary>
    private static void IntegrateStep(SpindleCurves curves, double nominalSpeed, double holdPower, double loadTorque, double inertia, double floorSpeed, double floorEnergy, double nominalEnergy, double speed, double energy, double power, double dt, out double endSpeed, out double angle, out double endEnergy) {
        double speed2 = SpeedFromEnergyClamped(energy + 0.5 * dt * power, inertia, floorSpeed, nominalSpeed, floorEnergy, nominalEnergy);
        double power2 = GetNetPower(curves, nominalSpeed, holdPower, loadTorque, speed2);
        double speed3 = SpeedFromEnergyClamped(energy + 0.5 * dt * power2, inertia, floorSpeed, nominalSpeed, floorEnergy, nominalEnergy);
        double power3 = GetNetPower(curves, nominalSpeed, holdPower, loadTorque, speed3);
        double speed4 = SpeedFromEnergyClamped(energy + dt * power3, inertia, floorSpeed, nominalSpeed, floorEnergy, nominalEnergy);
        double power4 = GetNetPower(curves, nominalSpeed, holdPower, loadTorque, speed4);
        endEnergy = energy + dt * (power + 2d * power2 + 2d * power3 + power4) / 6d;
        endSpeed = SpeedFromEnergyClamped(endEnergy, inertia, floorSpeed, nominalSpeed, floorEnergy, nominalEnergy);
        angle = dt * (speed + 2d * speed2 + 2d * speed3 + speed4) / 6d;
    }

    /// <summary>
    /// Turns the spindle for duration seconds against a load torque that changes with angle. The
    /// profile holds one revolution split into equal angular samples, each multiplied by
    /// profileScale. Where net power is near zero, or the spindle sits stalled at the floor, it
    /// runs at constant speed; otherwise it takes RK4 steps trimmed to land on sample boundaries.
    /// Each advance appends time, speed, angle and cumulative load work. The profile must not be
    /// empty.
    /// </summary>
    internal static SpindleTrace SimulateSpindleRotation(SpindleCurves curves, double nominalSpeed, double startSpeed, double startAngle, ReadOnlySpan<double> profile, double profileScale, double duration, SpindleTrace trace = null) {
        SpindleTrace result = trace ?? new SpindleTrace();
        // Clearing keeps the grown arrays of a reused trace.
        result.Clear();
        int sampleCount = profile.Length;
        double sampleAngle = 2d * double.Pi / sampleCount;
        double nominal = nominalSpeed;
        double floorSpeed = SpeedFloorRatio * nominal;
        double inertia = curves.RotorInertia;
        double nominalEnergy = 0.5 * inertia * nominal * nominal;
        double floorEnergy = 0.5 * inertia * floorSpeed * floorSpeed;
        // 100 × floor energy equals the energy at 10% of nominal speed, since energy grows with
        // speed squared; it keeps the step limit from collapsing at low speed.
        double energyScale = 100d * floorEnergy;
        // SpeedLimit holds the torque at the commanded speed, so this is the power that torque
        // gives at nominal speed.
        double holdPower = curves.SpeedLimit * nominal;
        double totalTime = duration;
        double speed = Math.Min(Math.Max(startSpeed, floorSpeed), nominal);
        // Locates the start sample from the start angle: with 4 samples of π/2 and a start angle
        // of 2.0, turns is 1, the index is 1 and the offset is about 0.43 rad into that sample.
        double turns = Math.Floor(startAngle / sampleAngle);
        int sampleIndex = (int)(turns % sampleCount);
        // A negative start angle leaves a negative remainder, which is moved back into range.
        if (sampleIndex < 0) {
            sampleIndex += sampleCount;
        }
        double offset = startAngle - turns * sampleAngle;
        // An offset outside [0, sampleAngle), from NaN or rounding, restarts at the sample start.
        if (!(offset >= 0d) || !(offset < sampleAngle)) {
            offset = 0d;
        }
        double time = 0d;
        double angle = 0d;
        double work = 0d;
        double stallEnergy = 0d;
        double minSpeed = speed;
        double initialSpeed = speed;
        int iterations = 0;
        // The first sample at time zero and angle zero lets InterpolateEnergy and
        // EvaluateEnergyBalance start from the origin.
        result.AddSample(0d, speed, 0d, 0d);
        long guard = 0L;
        // Allows 1024 passes per expected sample crossing at nominal speed, plus one. With 36
        // samples, 1000 rad/s and 0.1 s there are about 15.9 revolutions, so 608 crossings and a
        // limit of 609 × 1024 = 623,616 passes.
        long guardLimit = 1024L * ((long)Math.Min(1e+12, sampleCount * (nominal * totalTime / (2d * double.Pi) + 1d)) + 1L);
        // The loop ends when the time left is within 1e-12 of the duration.
        while (totalTime - time > ConvergenceTolerance * totalTime) {
            if (++guard > guardLimit) {
                throw new InvalidOperationException(StringTable.CachedText121());
            }
            double loadTorque = profile[sampleIndex] * profileScale;
            double remainingAngle = sampleAngle - offset;
            double remainingTime = totalTime - time;
            double netPower = GetNetPower(curves, nominal, holdPower, loadTorque, speed);
            bool stalled = speed <= floorSpeed && netPower < 0d;
            // Net power counts as zero when it is below 1e-12 of |load torque| × nominal plus hold
            // power. A stalled spindle is held at the floor rather than integrated below it.
            if (Math.Abs(netPower) <= ConvergenceTolerance * (Math.Abs(loadTorque) * nominal + holdPower) || stalled) {
                double sampleTime = remainingAngle / speed;
                if (stalled) {
                    // Power the stall cannot draw from kinetic energy is booked so NetEnergy can
                    // take it out.
                    stallEnergy -= netPower * Math.Min(sampleTime, remainingTime);
                }
                // Either the duration ends inside the sample, leaving a partial offset, or the
                // sample is finished and the index wraps to the next one.
                if (sampleTime >= remainingTime) {
                    offset += speed * remainingTime;
                    angle += speed * remainingTime;
                    work += loadTorque * speed * remainingTime;
                    time = totalTime;
                } else {
                    angle += remainingAngle;
                    work += loadTorque * remainingAngle;
                    time += sampleTime;
                    offset = 0d;
                    sampleIndex = (sampleIndex + 1) % sampleCount;
                }
                result.AddSample(time, speed, angle, work);
            } else {
                double energy = 0.5 * inertia * speed * speed;
                // The step is the least of three: the time left, a quarter of a sample at the
                // current speed, and the time for net power to change energy by 2%. For example,
                // 5000 J and 2000 W allow 0.05 s.
                double dt = Math.Min(remainingTime, Math.Min(sampleAngle / (4d * speed), StepErrorTolerance * Math.Max(energy, energyScale) / Math.Abs(netPower)));
                IntegrateStep(curves, nominal, holdPower, loadTorque, inertia, floorSpeed, floorEnergy, nominalEnergy, speed, energy, netPower, dt, out double endSpeed, out double stepAngle, out double endEnergy);
                iterations++;
                bool crossesSample = stepAngle >= remainingAngle;
                // A step that would pass the sample boundary is shortened by Newton corrections on
                // dt, dividing the angle error by the end speed. This runs at most six times,
                // keeps dt within [0, dt], and stops when the angle is within 1e-13 of a sample of
                // the boundary.
                if (crossesSample) {
                    double trialDt = dt * remainingAngle / stepAngle;
                    for (int i = 0; i < 6; i++) {
                        IntegrateStep(curves, nominal, holdPower, loadTorque, inertia, floorSpeed, floorEnergy, nominalEnergy, speed, energy, netPower, trialDt, out endSpeed, out stepAngle, out endEnergy);
                        if (Math.Abs(stepAngle - remainingAngle) <= 1e-13 * sampleAngle) {
                            break;
                        }
                        trialDt = Math.Min(Math.Max(trialDt - (stepAngle - remainingAngle) / Math.Max(endSpeed, floorSpeed), 0d), dt);
                    }
                    dt = trialDt;
                }
                double endPower = GetNetPower(curves, nominal, holdPower, loadTorque, endSpeed);
                bool signFlipped = netPower * endPower < 0d;
                // Energy below the floor is clamped away by SpeedFromEnergyClamped, so the lost
                // amount is booked as stall energy.
                if (endEnergy < floorEnergy && !signFlipped) {
                    stallEnergy += floorEnergy - endEnergy;
                }
                // A sign change of net power over the step means an equilibrium speed lies between
                // start and end. Bisection finds it and the step ends at that speed, while time
                // still advances by the full dt.
                if (signFlipped) {
                    double low = speed;
                    double high = endSpeed;
                    for (int i = 0; i < 80; i++) {
                        double mid = 0.5 * (low + high);
                        double midPower = GetNetPower(curves, nominal, holdPower, loadTorque, mid);
                        if (midPower == 0d) {
                            low = high = mid;
                            break;
                        }
                        if (midPower > 0d == netPower > 0d) {
                            low = mid;
                        } else {
                            high = mid;
                        }
                    }
                    endSpeed = 0.5 * (low + high);
                }
                time += dt;
                speed = endSpeed;
                minSpeed = Math.Min(minSpeed, speed);
                if (crossesSample) {
                    // Adding remainingAngle rather than stepAngle lands exactly on the boundary,
                    // so the angle does not drift from the sample grid.
                    angle += remainingAngle;
                    work += loadTorque * remainingAngle;
                    offset = 0d;
                    sampleIndex = (sampleIndex + 1) % sampleCount;
                } else {
                    angle += stepAngle;
                    work += loadTorque * stepAngle;
                    offset += stepAngle;
                }
                result.AddSample(time, speed, angle, work);
            }
        }
        result.FinalSpeed = speed;
        result.MinSpeed = minSpeed;
        // The final angle is the position within one revolution, measured on the sample grid.
        result.FinalAngle = (sampleIndex * sampleAngle + offset) % (2d * double.Pi);
        result.TotalAngle = angle;
        result.IterationCount = iterations;
        // Change in kinetic energy plus load work, less the stall energy that the floor clamp kept
        // out of the kinetic term.
        result.NetEnergy = 0.5 * inertia * (speed * speed - initialSpeed * initialSpeed) + work - stallEnergy;
        return result;
    }

    /// <summary>
    /// Turns the spindle through one step under the load torque of <paramref name="profile"/>, scaled so that its mean
    /// takes <paramref name="axialPower"/> at the nominal speed. Time = end speed ratio, Speed = mean speed ratio, Torque = end angle.
    /// </summary>
    internal static SpindleStepResult SolveStep(SpindleCurves curves, in SpindleState state, double nominalSpeed, double duration, double? axialPower, double maxAxialTorque, ForceProfile profile, double loadCoupling, ContourScaling scaling, double scalingFactor) {
        // Axial power is divided by the scaling factor and multiplied by the load coupling; a
        // non-finite coupling reads as 1.
        double power = axialPower.GetValueOrDefault() / GetScalingFactor(scaling, scalingFactor) * (double.IsFinite(loadCoupling) ? loadCoupling : 1d);
        // With no speed, no time or no load power, the spindle simply holds its state.
        if (!(nominalSpeed > 0d) || !(duration > 0d) || !(power > 0d)) {
            return new SpindleStepResult(1d, 1d, state.Angle, 0d, 0d, RunUpStage.Holding, 0, 0d);
        }
        double[] samples = new double[profile.Count];
        profile.FillSamples(samples, 1d);
        double sum = samples.Sum();
        // The scale makes mean load torque × nominal speed equal the power. Samples 1 and 3 with
        // 3000 W at 300 rad/s give a scale of 10 × 2 / 4 = 5, so torques 5 and 15 N·m with mean
        // 10. A zero sum gives no load.
        double scale = sum > 0d ? power / nominalSpeed * samples.Length / sum : 0d;
        // A non-finite load ratio starts from nominal speed.
        double startRatio = double.IsFinite(state.LoadRatio) ? state.LoadRatio : 1d;
        SpindleTrace trace = SimulateSpindleRotation(curves, nominalSpeed, startRatio * nominalSpeed, state.Angle, samples, scale, duration, cachedTrace ??= new SpindleTrace());
        double endRatio = ClampSpeedRatio(trace.FinalSpeed, nominalSpeed);
        // The mean speed ratio is total angle over duration over nominal, capped at 1. The stage
        // is Decelerating only when the end ratio is below 1, so only Holding and Decelerating
        // come from this file.
        return new SpindleStepResult(endRatio, Math.Min(1d, trace.TotalAngle / duration / nominalSpeed), trace.FinalAngle, power, trace.NetEnergy, endRatio < 1d ? RunUpStage.Decelerating : RunUpStage.Holding, trace.IterationCount, 0d);
    }

    /// <summary>
    /// Finds the energy depth which, drained linearly over the duration from the trace's speed
    /// history, brings EvaluateEnergyBalance to zero or below. A balance already at or below zero
    /// returns the trace as is with depth 0. Otherwise 64 equal steps over [0, NetEnergy] find the
    /// first such depth, and bisection narrows it. If no scan point reaches it, low and high both
    /// end at the scan limit.
    /// </summary>
    internal static SpindleLoadResult SolveSpindleLimit(SpindleCurves curves, double nominalSpeed, SpindleTrace trace, double duration) {
        double nominal = nominalSpeed;
        if (EvaluateEnergyBalance(curves, nominal, trace, duration, 0d, out _, out _, out _) <= 0d) {
            return new SpindleLoadResult(trace.FinalSpeed, trace.MinSpeed, trace.TotalAngle, 0d);
        }
        double scale = Math.Max(trace.NetEnergy, ConvergenceTolerance);
        double low = 0d;
        double high = scale;
        for (int i = 1; i <= ScanSegmentCount; i++) {
            double depth = scale * i / ScanSegmentCount;
            if (EvaluateEnergyBalance(curves, nominal, trace, duration, depth, out _, out _, out _) <= 0d) {
                high = depth;
                break;
            }
            low = depth;
        }
        // Bisection keeps low where the balance is positive and high where it is not. It stops
        // after 60 halvings or once the bracket is within 1e-12 of the scale.
        for (int i = 0; i < 60; i++) {
            double mid = 0.5 * (low + high);
            if (EvaluateEnergyBalance(curves, nominal, trace, duration, mid, out _, out _, out _) > 0d) {
                low = mid;
            } else {
                high = mid;
            }
            if (high - low <= ConvergenceTolerance * scale) {
                break;
            }
        }
        // The result fields take end speed, minimum speed, angle and depth in that order.
        EvaluateEnergyBalance(curves, nominal, trace, duration, high, out double angle, out double finalSpeed, out double minSpeed);
        return new SpindleLoadResult(finalSpeed, minSpeed, angle, high);
    }

    /// <summary>
    /// Replays the trace with depth × t / duration removed from each sample's kinetic energy,
    /// clamped to [floor, nominal], and integrates angle by the trapezoid rule; depth 100 J over
    /// 0.2 s removes 50 J at t = 0.1 s. The balance is net energy, minus the power curve at the
    /// mean angular speed times duration, minus the load work over the angle no longer reached,
    /// minus depth. The trace needs at least one sample.
    /// </summary>
    private static double EvaluateEnergyBalance(SpindleCurves curves, double nominalSpeed, SpindleTrace trace, double duration, double depth, out double angle, out double finalSpeed, out double minSpeed) {
        double inertia = curves.RotorInertia;
        double floorSpeed = SpeedFloorRatio * nominalSpeed;
        double nominalEnergy = 0.5 * inertia * nominalSpeed * nominalSpeed;
        double floorEnergy = 0.5 * inertia * floorSpeed * floorSpeed;
        int count = trace.SampleCount;
        double[] times = trace.TimeSamples;
        double[] speeds = trace.SpeedSamples;
        angle = 0d;
        double previousTime = times[0];
        double previousSpeed = SpeedFromEnergyClamped(0.5 * inertia * speeds[0] * speeds[0] - depth * previousTime / duration, inertia, floorSpeed, nominalSpeed, floorEnergy, nominalEnergy);
        minSpeed = previousSpeed;
        for (int i = 1; i < count; i++) {
            double sampleTime = times[i];
            double sampleSpeed = SpeedFromEnergyClamped(0.5 * inertia * speeds[i] * speeds[i] - depth * sampleTime / duration, inertia, floorSpeed, nominalSpeed, floorEnergy, nominalEnergy);
            angle = angle + 0.5 * (previousSpeed + sampleSpeed) * (sampleTime - previousTime);
            if (sampleSpeed < minSpeed) {
                minSpeed = sampleSpeed;
            }
            previousTime = sampleTime;
            previousSpeed = sampleSpeed;
        }
        finalSpeed = previousSpeed;
        // Load work up to the full traced angle, less the work up to the reduced angle, is the
        // work the slower spindle no longer does.
        double workDeficit = trace.EnergySamples[count - 1] - InterpolateEnergy(trace, angle);
        return trace.NetEnergy - curves.GetPowerAt(angle / duration) * duration - workDeficit - depth;
    }

    /// <summary>
    /// Linearly interpolates cumulative load work against traced angle. It holds the last value
    /// beyond the end and returns zero at or below zero angle. The binary search finds the first
    /// sample whose angle exceeds the target, and since the trace starts at angle zero that index
    /// is at least 1. With angles 0, 1, 2 and work 0, 10, 30, an angle of 1.5 gives 20.
    /// </summary>
    private static double InterpolateEnergy(SpindleTrace trace, double angle) {
        int count = trace.SampleCount;
        double[] angles = trace.AngleSamples;
        double[] energies = trace.EnergySamples;
        if (angle >= angles[count - 1]) {
            return energies[count - 1];
        }
        if (angle <= 0d) {
            return 0d;
        }
        int low = 0;
        int high = count;
        while (low < high) {
            int mid = (low + high) >> 1;
            if (angle < angles[mid]) {
                high = mid;
            } else {
                low = mid + 1;
            }
        }
        double angle0 = angles[low - 1];
        double angle1 = angles[low];
        double energy0 = energies[low - 1];
        double energy1 = energies[low];
        // Equal neighbouring angles return the upper value instead of dividing by zero.
        if (!(angle1 > angle0)) {
            return energy1;
        }
        return energy0 + (energy1 - energy0) * (angle - angle0) / (angle1 - angle0);
    }

    /// <summary>
    /// A ratio of 0.85 gives 15.
    /// </summary>
    internal static double ToPercentReduction(double ratio) {
        return 100d * (1d - ratio);
    }

    /// <summary>
    /// Lower bound on a ratio. NaN reads as 0.9, otherwise the ratio × scale is used, never below
    /// 0.01. It is raised to demand over 20% of capacity when both are finite and capacity is
    /// positive: ratio 0.5, demand 30 and capacity 100 give 1.5, so the result can exceed 1.
    /// </summary>
    internal static double ComputeMinimumRatio(double ratio, double demand, double capacity, double scale = 1d) {
        double result = Math.Max(double.IsNaN(ratio) ? DefaultSpeedRatio : ratio * scale, 0.01);
        if (double.IsFinite(demand) && double.IsFinite(capacity) && capacity > 0d) {
            result = Math.Max(result, demand / (SpeedAllowanceFactor * capacity));
        }
        return result;
    }

    /// <summary>
    /// Inactive gives 0 and a NaN divisor gives NaN; otherwise IEEE division applies, so a zero
    /// divisor gives infinity or NaN.
    /// </summary>
    internal static double DivideIfActive(bool active, double value, double divisor) {
        if (active) {
            if (!double.IsNaN(divisor)) {
                return value / divisor;
            }
            return double.NaN;
        }
        return 0d;
    }

    /// <summary>
    /// Inactive gives 0 and a load above the limit gives positive infinity; otherwise the value
    /// passes through. A NaN load or limit fails the comparison and also passes the value.
    /// </summary>
    internal static double LimitIfActive(bool active, double value, double load, double limit) {
        if (active) {
            if (!(load > limit)) {
                return value;
            }
            return double.PositiveInfinity;
        }
        return 0d;
    }

    /// <summary>
    /// NaN stands for no answer: a null cache, a cache without a model, a non-finite rotor inertia,
    /// or any exception during the lookup. Otherwise the value is returned, unless the load exceeds
    /// the capacity at the absolute speed, which gives infinity.
    /// </summary>
    internal static double ComputeSpindleSpeedUnderLoad(SpindleSpeedCache cache, double speed, double value, double load, double scalingFactor) {
        if (cache == null) {
            return double.NaN;
        }
        try {
            if (!cache.TryGetModel(out SpindleCurves curves, out _) || !double.IsFinite(curves.RotorInertia)) {
                return double.NaN;
            }
            return LimitIfActive(true, value, load / GetScalingFactor(DefaultContourScaling, scalingFactor), curves.GetPowerCapacity(Math.Abs(speed)));
        } catch (Exception) {
            return double.NaN;
        }
    }

    /// <summary>
    /// Thrown by SpindleCurves.FromCapability when the shortest torque or power contour is missing,
    /// or is empty after gear-shift filtering.
    /// </summary>
    internal sealed class SpindleCapabilityException(
        string message)
        : InvalidOperationException(message);

    /// <summary>
    /// Piecewise-linear torque and power curves stored as parallel arrays keyed by revolutions; the
    /// lookups take angular speed and divide it by 2π. Power values are kept in kilowatts and
    /// returned in watts. The insistent curves are optional and give NaN when absent.
    /// </summary>
    internal sealed class SpindleCurves {
        private readonly double rotorInertia;
        private readonly double speedLimit;
        private readonly double powerLimit;
        private readonly double[] torqueSpeeds;
        private readonly double[] torqueValues;
        private readonly double[] powerSpeeds;
        private readonly double[] powerValues;
        private readonly double[] insistentTorqueSpeeds;
        private readonly double[] insistentTorqueValues;
        private readonly double[] insistentPowerSpeeds;
        private readonly double[] insistentPowerValues;

        internal double RotorInertia => rotorInertia;

        /// <summary>
        /// Holds the torque read from the torque contour at the commanded speed; GetPowerCapacity
        /// multiplies it by angular speed.
        /// </summary>
        internal double SpeedLimit => speedLimit;

        /// <summary>
        /// The contour power at the commanded speed, in watts.
        /// </summary>
        internal double GetPowerLimit => powerLimit;

        private SpindleCurves(double rotorInertia, double speedLimit, double powerLimit, double[] torqueSpeeds, double[] torqueValues, double[] powerSpeeds, double[] powerValues, double[] insistentTorqueSpeeds, double[] insistentTorqueValues, double[] insistentPowerSpeeds, double[] insistentPowerValues) {
            this.rotorInertia = rotorInertia;
            this.speedLimit = speedLimit;
            this.powerLimit = powerLimit;
            this.torqueSpeeds = torqueSpeeds;
            this.torqueValues = torqueValues;
            this.powerSpeeds = powerSpeeds;
            this.powerValues = powerValues;
            this.insistentTorqueSpeeds = insistentTorqueSpeeds;
            this.insistentTorqueValues = insistentTorqueValues;
            this.insistentPowerSpeeds = insistentPowerSpeeds;
            this.insistentPowerValues = insistentPowerValues;
        }

        /// <summary>
        /// Builds the curves for one commanded speed, given in contour units. Torque and power each
        /// come from the contour with the shortest workable duration, filtered for that speed's
        /// gear range, and a missing one throws. The constructor receives ComputeRunUpDuration's
        /// result as the rotor inertia, the torque at the speed as SpeedLimit, and the power at the
        /// speed in watts as the power limit.
        /// </summary>
        internal static SpindleCurves FromCapability(SpindleCapability capability, double speed) {
            ArgumentNullException.ThrowIfNull(capability);
            List<vec2d_t> torqueContour = GetShortestContour(capability.WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm);
            List<vec2d_t> powerContour = GetShortestContour(capability.WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW);
            List<vec2d_t> torque = torqueContour == null ? null : capability.FilterContourByGearShift(torqueContour, speed);
            List<vec2d_t> power = powerContour == null ? null : capability.FilterContourByGearShift(powerContour, speed);
            if (torque == null || torque.Count == 0) {
                throw new SpindleCapabilityException(StringTable.TorqueContourMissing());
            }
            if (power == null || power.Count == 0) {
                throw new SpindleCapabilityException(StringTable.PowerContourMissing());
            }
            double holdTorque = torque.GetInterpolatedValue(speed, p => p.x, default(OuterPolationMode)).y;
            double holdPower = power.GetInterpolatedValue(speed, p => p.x, default(OuterPolationMode)).y;
            double powerStart = power[0].x;
            // Below the first power point, power tapers linearly to zero at zero speed: a first
            // point of 10 rev/s and 5 kW at a speed of 4 gives 2 kW.
            if (powerStart > 0d && speed < powerStart) {
                holdPower = holdPower * speed / powerStart;
            }
            // The insistent contours may be null, and GetHoldTorque and GetInfiniteDutyPower then
            // return NaN.
            List<vec2d_t> insistentTorque = FilterContour(capability, capability.InfInsistentSpindleSpeedToTorque_cycleDs_Nm, speed);
            List<vec2d_t> insistentPower = FilterContour(capability, capability.InfInsistentSpindleSpeedToPower_cycleDs_kW, speed);
            return new SpindleCurves(capability.ComputeRunUpDuration(), holdTorque, holdPower * 1000d,
                torque.Select(p => p.x).ToArray(), torque.Select(p => p.y).ToArray(), power.Select(p => p.x).ToArray(), power.Select(p => p.y).ToArray(), insistentTorque?.Select(p => p.x).ToArray(), insistentTorque?.Select(p => p.y).ToArray(), insistentPower?.Select(p => p.x).ToArray(), insistentPower?.Select(p => p.y).ToArray());
        }

        /// <summary>
        /// Null input, or a filter result that is null or empty, becomes null, so callers handle
        /// absence as one case.
        /// </summary>
        private static List<vec2d_t> FilterContour(SpindleCapability capability, List<vec2d_t> contour, double speed) {
            if (contour == null) {
                return null;
            }
            List<vec2d_t> filtered = capability.FilterContourByGearShift(contour, speed);
            if (filtered != null && filtered.Count != 0) {
                return filtered;
            }
            return null;
        }

        /// <summary>
        /// A null or empty dictionary gives null, which FromCapability turns into an exception for
        /// the required contours.
        /// </summary>
        private static List<vec2d_t> GetShortestContour(Dictionary<double, List<vec2d_t>> contours) { // The contour with the shortest workable duration
            if (contours != null && contours.Count != 0) {
                return contours.MinBy(b => b.Key).Value;
            } else {
                return null;
            }
        }

        /// <summary>
        /// Contour torque at the given angular speed, held at the end values outside the contour.
        /// </summary>
        internal double GetAcceleratingTorque(double angularSpeed) {
            return Interpolate(torqueSpeeds, torqueValues, angularSpeed / (2d * double.Pi));
        }

        /// <summary>
        /// Contour power in watts, tapering linearly to zero below the first contour speed, as in
        /// FromCapability.
        /// </summary>
        internal double GetPowerAt(double angularSpeed) {
            double revolutions = angularSpeed / (2d * double.Pi);
            double power = Interpolate(powerSpeeds, powerValues, revolutions) * 1000d;
            double start = powerSpeeds[0];
            if (!(start > 0d) || !(revolutions < start)) {
                return power;
            }
            return power * revolutions / start;
        }

        internal double GetHoldTorque(double angularSpeed) {
            if (insistentTorqueSpeeds != null) {
                return Interpolate(insistentTorqueSpeeds, insistentTorqueValues, angularSpeed / (2d * double.Pi));
            } else {
                return double.NaN;
            }
        }

        /// <summary>
        /// Same taper and watt conversion as GetPowerAt, applied to the insistent power contour.
        /// </summary>
        internal double GetInfiniteDutyPower(double angularSpeed) {
            if (insistentPowerSpeeds == null) {
                return double.NaN;
            }
            double revolutions = angularSpeed / (2d * double.Pi);
            double power = Interpolate(insistentPowerSpeeds, insistentPowerValues, revolutions) * 1000d;
            double start = insistentPowerSpeeds[0];
            if (!(start > 0d) || !(revolutions < start)) {
                return power;
            }
            return power * revolutions / start;
        }

        /// <summary>
        /// The lesser of torque × speed and the power curve: 20 N·m at 100 rad/s gives 2000 W, so a
        /// power curve value of 1500 W wins.
        /// </summary>
        internal double GetAvailablePower(double angularSpeed) {
            return Math.Min(GetAcceleratingTorque(angularSpeed) * angularSpeed, GetPowerAt(angularSpeed));
        }

        /// <summary>
        /// The lesser of the commanded-speed torque × speed and the commanded-speed power;
        /// ComputeSpindleState and ComputeSpindleSpeedUnderLoad test load against it.
        /// </summary>
        internal double GetPowerCapacity(double angularSpeed) {
            return Math.Min(SpeedLimit * angularSpeed, GetPowerLimit);
        }

        private static double Interpolate(double[] keys, double[] values, double key) { // Piecewise-linear lookup, held constant beyond both ends
            if (double.IsNaN(key)) {
                return double.NaN;
            }
            if (key <= keys[0]) {
                return values[0];
            }
            int last = keys.Length - 1;
            if (key >= keys[last]) {
                return values[last];
            }
            // Keys must ascend; the search finds the first key above the target and interpolates
            // from its left neighbour. Keys 0, 10, 20 with values 5, 7, 9 give 8 at 15.
            int low = 0;
            int high = keys.Length;
            while (low < high) {
                int mid = (low + high) >> 1;
                if (key < keys[mid]) {
                    high = mid;
                } else {
                    low = mid + 1;
                }
            }
            double key0 = keys[low - 1];
            double key1 = keys[low];
            double value0 = values[low - 1];
            double value1 = values[low];
            return value0 + (value1 - value0) * (key - key0) / (key1 - key0);
        }
    }

    /// <summary>
    /// The per-revolution load waveform for one step, taken from encoded step bytes, from tool
    /// moments, from raw values, or from none. Each factory sets at most one source; with none,
    /// FillSamples writes a constant.
    /// </summary>
    internal readonly struct ForceProfile {
        private readonly byte[] luggageBytes;
        private readonly List<vec3d_t> moments;
        private readonly double[] values;
        private readonly int count;

        private ForceProfile(byte[] luggageBytes, List<vec3d_t> moments, double[] values, int count) {
            this.luggageBytes = luggageBytes;
            this.moments = moments;
            this.values = values;
            this.count = count;
        }

        /// <summary>
        /// Bytes that report no steps fall back to a profile holding only a length.
        /// </summary>
        internal static ForceProfile FromBytes(byte[] luggageBytes, int count) {
            if (StepLuggageBytes.ReadStepCount(luggageBytes) <= 0) {
                return OfLength(count);
            }
            return new ForceProfile(luggageBytes, null, null, count);
        }

        internal static ForceProfile FromMoments(MillingForceLuggage luggage, int count) {
            // FillSamples later uses the z component of each moment.
            List<vec3d_t> list = luggage?.MomentsToToolAboutToolTipOnToolRunningCoordinate_Nm;
            if (list == null || list.Count <= 0) {
                return OfLength(count);
            }
            return new ForceProfile(null, list, null, count);
        }

        internal static ForceProfile FromValues(double[] values) {
            if (values == null || values.Length <= 0) {
                return OfLength(0);
            }
            return new ForceProfile(null, null, values, values.Length);
        }

        internal static ForceProfile OfLength(int count) {
            return new ForceProfile(null, null, null, count);
        }

        internal bool IsEmpty => luggageBytes == null && moments == null && values == null;

        /// <summary>
        /// Sample count by source: the byte header, the moment count, the value count, or the given
        /// count, which becomes 36 when it is zero or negative.
        /// </summary>
        internal int Count {
            get {
                if (luggageBytes == null) {
                    if (moments == null) {
                        if (values == null) {
                            if (count <= 0) {
                                return 36;
                            }
                            return count;
                        }
                        return values.Length;
                    }
                    return moments.Count;
                }
                return StepLuggageBytes.ReadStepCount(luggageBytes);
            }
        }

        /// <summary>
        /// The moment loop and the value copy need samples to be no longer than the source;
        /// SolveStep sizes it to Count.
        /// </summary>
        internal void FillSamples(Span<double> samples, double constant) { // Without a recording every sample gets the constant
            if (IsEmpty) {
                samples.Fill(constant);
                return;
            }
            if (luggageBytes != null) {
                StepLuggageBytes.ReadDoubleColumn(luggageBytes, samples);
            } else if (moments != null) {
                for (int i = 0; i < samples.Length; i++) {
                    samples[i] = moments[i].z;
                }
            } else {
                values.AsSpan().CopyTo(samples);
            }
            double sum = 0d;
            for (int i = 0; i < samples.Length; i++) {
                sum += samples[i];
            }
            if (sum < 0d) { // Flips the waveform so that its sum is not negative
                for (int i = 0; i < samples.Length; i++) {
                    samples[i] = -samples[i];
                }
            }
        }
    }

    /// <summary>
    /// LoadRatio and SlowdownRatio are fractions of nominal speed, Angle is in radians, and
    /// StepCount is the number of run-up integration steps.
    /// </summary>
    internal readonly record struct SpindleState(
        double LoadRatio,
        double Angle,
        double SlowdownRatio,
        int StepCount);

    internal readonly record struct SpindleStepResult(
        double Time,
        double Speed,
        double Torque,
        double Power,
        double Energy,
        RunUpStage Stage,
        int StepIndex,
        double Residual);

    internal readonly record struct RampFactor(
        double Factor,
        bool IsLimited);

    /// <summary>
    /// Speed is in rad/s, Steps counts loop passes, Crossed marks an equilibrium found by
    /// bisection, and Energy holds the angle turned in radians, as SimulateRunUp fills it.
    /// </summary>
    internal readonly record struct RunUpStep(
        double Speed,
        int Steps,
        bool Crossed,
        double Energy);

    /// <summary>
    /// Growable sample buffer written by SimulateSpindleRotation and read by SolveSpindleLimit. The
    /// four arrays are parallel, only the first SampleCount entries are valid, and the energy
    /// column holds cumulative load work in joules.
    /// </summary>
    internal sealed class SpindleTrace {
        internal double FinalSpeed;
        internal double MinSpeed;
        internal double FinalAngle;
        internal double TotalAngle;
        internal double NetEnergy;
        internal int IterationCount;
        internal int SampleCount;

        /// <summary>
        /// Only the count is reset; the arrays keep their size and old values, so readers must stop
        /// at SampleCount.
        /// </summary>
        internal void Clear() {
            SampleCount = 0;
        }

        internal void AddSample(double time, double speed, double angle, double energy) { // The arrays double in size when they are full
            if (SampleCount == TimeSamples.Length) {
                int size = SampleCount * 2;
                Array.Resize(ref TimeSamples, size);
                Array.Resize(ref SpeedSamples, size);
                Array.Resize(ref AngleSamples, size);
                Array.Resize(ref EnergySamples, size);
            }
            TimeSamples[SampleCount] = time;
            SpeedSamples[SampleCount] = speed;
            AngleSamples[SampleCount] = angle;
            EnergySamples[SampleCount] = energy;
            SampleCount++;
        }

        internal double[] TimeSamples = new double[256];
        internal double[] SpeedSamples = new double[256];
        internal double[] AngleSamples = new double[256];
        internal double[] EnergySamples = new double[256];
    }

    /// <summary>
    /// SolveSpindleLimit fills these with end speed, minimum speed, total angle and drained depth,
    /// in that order.
    /// </summary>
    internal readonly record struct SpindleLoadResult(
        double Speed,
        double Phase,
        double Time,
        double Depth);

    /// <summary>
    /// Scaled divides axial power by the scaling factor before it is compared with the spindle;
    /// Unscaled ignores the factor.
    /// </summary>
    internal enum ContourScaling {
        Unscaled = 0,
        Scaled = 1
    }

    internal enum RunUpStage : byte {
        Idle = 0,
        Accelerating = 1,
        Holding = 2,
        Decelerating = 3,
        Stopped = 4
    }
}
