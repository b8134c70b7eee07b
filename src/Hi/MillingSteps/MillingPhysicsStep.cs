/*
 * Builds a per-step record of milling physics for one machine motion step, covering contact
 * geometry, cutting width and depth, material removal rate, chip mass, the rake-face brief and
 * spindle torque and power ratios. Instances come only from the static factory A. It converts the
 * step's contact contours, optionally builds a layer engagement and milling force, and derives
 * chip mass from the chip volume. It then constructs the step, stores the contact bounding box,
 * computes MRR and fills the four spindle ratios. The thermal, wear and sequence properties are
 * not assigned here and keep their defaults until set through their setters.
 */
namespace Hi.MillingSteps {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using Hi.Cbtr;
    using Hi.Common;
    using Hi.Geom;
    using NormeTo;
    using Hi.MachiningProcs;
    using Hi.MachiningSteps;
    using Hi.Milling;
    using Hi.Milling.Cutters;
    using Hi.Milling.Engagements;
    using Hi.MillingForces;
    using Hi.NcMech.Workpieces;
    using DrameLio;
    using Hi.Physics;

    public class MillingPhysicsStep : ISuccessivePhysicsBriefAccessor {

        private readonly int stepIndex;

        private readonly bool isTouched;

        /// <summary>
        /// The key value is supplied by the code rather than generated by the database, so each
        /// record carries the motion step index it was built for.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public Int32 StepIndex {
            get {
                return stepIndex;
            }
        }
        /// <summary>
        /// Copied from the substraction at construction; a null substraction counts as not touched.
        /// </summary>
        public bool IsTouched {
            get {
                return isTouched;
            }
        }

        private Box3d boundingBoxOnToolRunningCoordinate;

        /// <summary>
        /// Axis-aligned box of the contacted contours in the tool-running frame, assigned once by
        /// the factory.
        /// </summary>
        public Box3d BoundingBoxOnToolRunningCoordinate {
            get {
                return boundingBoxOnToolRunningCoordinate;
            }
            private set {
                boundingBoxOnToolRunningCoordinate = value;
            }
        }

        public Double CuttingWidth_mm {
            get {
                // A reversed-pole box stands for an empty contact region, so width is 0 rather
                // than a negative extent; a null box also gives 0.
                if (BoundingBoxOnToolRunningCoordinate?.IsReversedPoleBox ?? false) {
                    return 0;
                }

                return BoundingBoxOnToolRunningCoordinate?.Dim.Y ?? 0;
            }
        }

        public Double CuttingDepth_mm {
            get {
                if (BoundingBoxOnToolRunningCoordinate?.IsReversedPoleBox ?? false) {
                    return 0;
                }

                return BoundingBoxOnToolRunningCoordinate?.Dim.Z ?? 0;
            }
        }

        /// <summary>
        /// Starts as NaN and stays NaN for a touched step whose feedrate is NaN or whose contours
        /// are null.
        /// </summary>
        private Double mrr_mm3ds = Double.NaN;

        public Double Mrr_mm3ds {
            get {
                return mrr_mm3ds;
            }
            private set {
                mrr_mm3ds = value;
            }
        }

        private void UpdateMrr(MachineMotionStep motionStep, List<List<Vec3d>> contactContours) {
            if (!IsTouched) {
                Mrr_mm3ds = 0;
                return;
            }

            // The moving direction is a direction vector, so it is carried into the tool-running
            // frame without the translation part, which would otherwise shift it.
            if (!Double.IsNaN(motionStep.Feedrate_mmds) && contactContours != null) {
                Mrr_mm3ds = MillingRemovalUtil.GetMrr_mm3ds(contactContours,
                    motionStep.MovingDirectionOnWorkpieceGeomCoordinate.GetMulWithoutTrans(motionStep.CdnTransformWorkpieceGeomToToolRunning), motionStep.Feedrate_mmds);
            }
        }

        /// <summary>
        /// Chip volume times material density: with no rake-face brief the volume is 0, but a
        /// missing material density still makes the product NaN, because 0 times NaN is NaN.
        /// </summary>
        private Double chipMass_g;

        public Double ChipMass_g {
            get {
                return chipMass_g;
            }
            private set {
                chipMass_g = value;
            }
        }

        private RakeFacePhysicsBrief rakeFacePhysicsBrief;

        public RakeFacePhysicsBrief RakeFacePhysicsBrief {
            get {
                return rakeFacePhysicsBrief;
            }
            private set {
                rakeFacePhysicsBrief = value;
            }
        }

        /// <summary>
        /// Public setter; this class never assigns it.
        /// </summary>
        private SeqPhysicsBrief seqPhysicsBrief;

        public SeqPhysicsBrief SeqPhysicsBrief {
            get {
                return seqPhysicsBrief;
            }
            set {
                seqPhysicsBrief = value;
            }
        }

        private double thermalStress_MPa;

        public double ThermalStress_MPa {
            get {
                return thermalStress_MPa;
            }
            internal set {
                thermalStress_MPa = value;
            }
        }

        private double thermalYieldRatio;

        public double ThermalYieldRatio {
            get {
                return thermalYieldRatio;
            }
            internal set {
                thermalYieldRatio = value;
            }
        }

        private double instantCraterWear_um;
        
        public double InstantCraterWear_um {
            get {
                return instantCraterWear_um;
            }
            set {
                instantCraterWear_um = value;
            }
        }

        private double instantFlankWearDepth_um;
        public double InstantFlankWearDepth_um {
            get {
                return instantFlankWearDepth_um;
            }
            set {
                instantFlankWearDepth_um = value;
            }
        }

        /// <summary>
        /// These four ratios default to NaN and are overwritten by the factory with demand divided
        /// by a spindle limit; a zero limit gives Infinity, or NaN when the demand is also 0.
        /// </summary>
        public Double MaxSpindleTorqueRatio {
            get;
            internal set;
        } = Double.NaN;

        public Double InfInsistentSpindleTorqueRatio {
            get;
            internal set;
        } = Double.NaN;

        public Double MaxSpindlePowerRatio {
            get;
            internal set;
        } = Double.NaN;

        public Double InfInsistentSpindlePowerRatio {
            get;
            internal set;
        } = Double.NaN;

        /// <summary>
        /// Private so that steps are created only through the factory, which fills the remaining
        /// derived values.
        /// </summary>
        private MillingPhysicsStep(
            Int32 stepIndex, Substraction substraction, Double chipMass_g, RakeFacePhysicsBrief scfb) {
            this.stepIndex = stepIndex;
            isTouched = substraction?.IsTouched ?? false;
            ChipMass_g = chipMass_g;
            RakeFacePhysicsBrief = scfb;
        }

        internal static MillingPhysicsStep A(MachiningToolHouse toolHouse, SpindleCapability spindleCapability, MachiningParallelProc.wy spindleLimits,
            MachineMotionStep motionStep, Int32 stepIndex,
            Substraction substraction, Double feedrate, Workpiece workpiece,
            SortedList<Double, Double> fluteZToDzList, bool engagementFlag, bool computeForce,
            out LayerMillingEngagement engagement, out RakeFacePhysicsBrief rakeFaceBrief, out MillingForceLuggage forceLuggage) {
            IMachiningTool machiningTool = motionStep.GetMachiningTool(toolHouse);
            MillingCutter millingCutter = machiningTool?.Cutter as MillingCutter;
            // The same feedrate drives both the z-resolution choice and the engagement.
            Double zFeedrate = feedrate;

            // Its contour output feeds the engagement and MRR, and its box output feeds the
            // z-resolution choice and the stored bounding box.
            MillingRemovalUtil.A(substraction?.ContactContours,
                motionStep.CdnTransformWorkpieceGeomToToolRunning,
                out List<List<Vec3d>> wqpOfContactContours,
                out Box3d aaqOfContactedContours);

            // When force computation is skipped, callers receive null for all three outputs.
            engagement = null;
            rakeFaceBrief = null;
            forceLuggage = null;
            // Force is computed only when requested, when material was actually removed, when a
            // tool resolves for the step, and when the spindle is in a cutting direction rather
            // than KeepingTorque or None.
            if (computeForce && substraction?.IsTouched == true && machiningTool != null &&
                motionStep.SpindleDirection != SpindleDirection.KeepingTorque &&
                motionStep.SpindleDirection != SpindleDirection.None) {
                SeqPair<Mat4d> spToToolRunning = motionStep.SeqOnToolRunningCoordinate;

                SortedList<Double, Double> zToDzList = MillingUtil.GetFluteZToDzListByGapResolutionSwitch(
                    fluteZToDzList, zFeedrate, aaqOfContactedContours, millingCutter?.ShaperProfile?.GetZrList());

                // The radius is taken from the first profile entry; it falls back to NaN when the
                // tool's cutter is not a MillingCutter or has no shaper profile.
                engagement = new(zToDzList, wqpOfContactContours,
                    spToToolRunning, millingCutter?.ShaperProfile?.GetZrList()[0].R ?? Double.NaN,
                    zFeedrate, engagementFlag);
                engagement.StepIndex = stepIndex;

                MillingForceUtil.GetMillingFoce(workpiece?.CuttingPara,
                    machiningTool,
                    motionStep,
                    engagement,
                    out rakeFaceBrief,
                    out forceLuggage,
                    Double.PositiveInfinity);

                // Tags the force result with the step index so it can be matched to this step.
                if (forceLuggage != null) {
                    forceLuggage.StepIndex = stepIndex;
                }
            }

            Double chipMass_g = (rakeFaceBrief?.ChipVolume_mm3 ?? 0d) *
                                (workpiece.WorkpieceMaterial?.Density_gdmm3 ?? Double.NaN);

            // Runs only after the force result exists, because that result is passed in; it is
            // skipped when no brief was produced.
            rakeFaceBrief?.A(machiningTool, workpiece.WorkpieceMaterial, spindleCapability, motionStep, forceLuggage);

            // The private setter is reachable here because the initializer runs inside the class.
            MillingPhysicsStep step = new(stepIndex, substraction, chipMass_g, rakeFaceBrief) {
                BoundingBoxOnToolRunningCoordinate = aaqOfContactedContours
            };

            // Runs after construction because it reads IsTouched, which the constructor sets.
            step.UpdateMrr(motionStep, wqpOfContactContours);

            // Both demands fall back to 0 without a brief, so an untouched step gets ratios of 0
            // whenever the limits are nonzero.
            Double inputSpindlePower_W = rakeFaceBrief?.GetInputSpindlePower_W(spindleCapability) ?? 0;
            Double maxSpindleTorque_Nm = rakeFaceBrief?.MaxAxialTorqueOnToolRunningCoordinateZero_Nm ?? 0;

            step.InfInsistentSpindleTorqueRatio = maxSpindleTorque_Nm / spindleLimits.B();

            step.MaxSpindleTorqueRatio = maxSpindleTorque_Nm / spindleLimits.C();

            step.InfInsistentSpindlePowerRatio = inputSpindlePower_W / spindleLimits.b();

            step.MaxSpindlePowerRatio = inputSpindlePower_W / spindleLimits.c();

            return step;
        }
    }
}
