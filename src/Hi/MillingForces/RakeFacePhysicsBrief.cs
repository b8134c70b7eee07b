/*
 * Turns the per-rotation-step force and moment samples held in a MillingForceLuggage into summary
 * values for one machine motion step: average and peak force, axial torque and power, moment
 * averages and peaks, force slope, workpiece plastic depth and tool tip deflection. CalPhysics
 * fills these once, and the public getters then read what it stored. The deflection getters build
 * their result from the stored peak force on the first call and keep it in the Spec fields, so
 * later calls return that first result. The peak deflection becomes a transform, which can be
 * expressed in workpiece geometry coordinates.
 */
using Hi.Common;
using Hi.Geom;
using NormeTo;
using NormeTo.Ball;
using Hi.MachiningSteps;
using Hi.Milling;
using Hi.Milling.Cutters;
using Hi.Milling.MillingTools;
using DrameLio;
using Hi.Physics;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Linq;
using System.Reflection.Metadata;

namespace Hi.MillingForces {
	// 各个齿共同计算的铣削力数据的进一步处理
	public class RakeFacePhysicsBrief {
		/// <summary>
		/// Sample with the largest squared length. It stays null until CalPhysics runs, and once
		/// set it makes later CalPhysics calls return at once.
		/// </summary>
		private Vec3d maxCuttingForce;
		private double axialTorqueSum;
		/// <summary>
		/// Stays -1 when no sample has a squared length above zero, and
		/// CalMaxForceOnToolRunningCoordinate_N then leaves the max force unset.
		/// </summary>
		private int maxCuttingForceIndex = -1;
		private double AxialPower_W;
		/// <summary>
		/// During the loop this holds the largest squared change between samples two steps apart.
		/// Afterwards it holds that change as a force per degree.
		/// </summary>
		private double MaxAbsForceSlopeMultipiedByGivenRotationInterval;
		/// <summary>
		/// Cache for the first computed tip deflection, returned unchanged on later calls whatever
		/// tool is passed.
		/// </summary>
		private Vec3d SpecMaxDeflectOfToolOnToolRunningCoordinate_mm;
		private Vec3d SpecMaxDeflectOfBottomEdgeOnToolRunningCoordinate_mm;

		public static double YieldStressMinHeight_mm { get; set; } = 0.5;

		public RakeFacePhysicsBrief() {
		}

		/// <summary>
		/// Sets the number of samples per revolution that CalPhysics reads from each luggage array.
		/// </summary>
		public RakeFacePhysicsBrief(int rotationDivisionNum) {
			RotationDivisionNum = rotationDivisionNum;
		}

		public int RotationDivisionNum { get; private set; }

		/// <summary>
		/// With 360 divisions this is 1 degree, about 0.01745 rad.
		/// </summary>
		public double RotationAngleInterval_rad => Math.PI * 2 / RotationDivisionNum;
		public double RotationAngleInterval_deg => 360.0 / RotationDivisionNum;

		public double AvgContactEdgeLengthPerFlute_mm { get; internal set; }
		public double AvgRadialForcePerFluteToTool_N { get; internal set; }
		public double RakeFaceCycleAvgContactArea_mm2 { get; internal set; }
		public double ChipVolume_mm3 { get; internal set; }
		public double UncutChipThickness_mm { get; internal set; }
		public double ChipThickness_mm { get; internal set; }

		public double PowerWithoutFriction_W() {
			return GetAxialPowerTakenByWorkpiece_W() - FrictionPower_W;
		}
		public double FrictionPower_W { get; internal set; }
		internal double DistanceFittedInterpolationWeight { get; set; }
		internal double BoundedPolyMaxRatio { get; set; }
		internal double RecommendedDOC_mm { get; set; }
		public Vec3d AvgForceToToolOnToolRunningCoordinate_N { get; private set; } // 到刀具刀心坐标系下
		public double MaxAbsForce_N { get; private set; } // 最大力的绝对值大小（忽略方向）
		public double AvgAbsForce_N { get; private set; } // 平均力的绝对值大小（忽略方向）
		public double MaxAxialTorqueOnToolRunningCoordinateZero_Nm { get; private set; }

		public double WorkpiecePlasticDepth_mm { get; private set; }

		/// <summary>
		/// Runs the main force loop first, because the max force and deflection steps at the end
		/// depend on maxCuttingForceIndex and maxCuttingForce set there. The null check makes a
		/// second call do nothing, even with other arguments.
		/// </summary>
		internal void CalPhysics(IMachiningTool millingTool, WorkpieceMaterial workpiece, SpindleCapability spindle,
			MachineMotionStep s, MillingForceLuggage luggage
		) {
			if(maxCuttingForce != null) {
				return;
			}
			var isClockwise = s.GetSpindleDirection() == SpindleDirection.Clockwise;
			maxCuttingForce = Vec3d.Zero;
			AvgForceToToolOnToolRunningCoordinate_N = Vec3d.Zero;

			// Both arrays are read at indices 0 to RotationDivisionNum-1, so each needs at least
			// that many entries.
			var ccts = luggage.CuttingForcesToToolOnToolRunningCoordinate_N;
			var ccts_Moment = luggage.MomentsToToolAboutToolTipOnToolRunningCoordinate_Nm;

			{
				MaxAxialTorqueOnToolRunningCoordinateZero_Nm = 0;
				var maxCuttingForceNorm2 = 0.0;
				axialTorqueSum = 0;
				for(int i = 0; i < RotationDivisionNum; i++) {
					var ccvi = ccts[i];
					var ccni = ccvi.LengthSquare;
					AvgForceToToolOnToolRunningCoordinate_N += ccvi;
					if(maxCuttingForceNorm2 < ccni) {
						maxCuttingForceIndex = i;
						maxCuttingForceNorm2 = ccni;
						maxCuttingForce = ccvi;
					}
					// The z moment is negated for counter-clockwise spindles, so the tracked
					// maximum is taken in the cutting direction of either spindle direction.
					var directedAxialTorque = isClockwise ? ccts_Moment[i].z : -ccts_Moment[i].z;
					if(MaxAxialTorqueOnToolRunningCoordinateZero_Nm < directedAxialTorque) {
						MaxAxialTorqueOnToolRunningCoordinateZero_Nm = directedAxialTorque;
					}
					// Adds the raw signed z moment. The direction sign is applied once, in the
					// power formula below.
					axialTorqueSum += ccts_Moment[i].Z;
					// 变化趋势
					var cct2i = ccvi - ccts[(i - 2 < 0) ? (i - 2 + RotationDivisionNum) % RotationDivisionNum : i - 2];
					var ccn2i = cct2i.LengthSquare;
					if(MaxAbsForceSlopeMultipiedByGivenRotationInterval < ccn2i) {
						MaxAbsForceSlopeMultipiedByGivenRotationInterval = ccn2i;
					}
				}
				// The vector components are averaged, so AvgAbsForce_N is the length of the mean
				// vector. Forces pointing in opposite directions cancel instead of adding.
				AvgForceToToolOnToolRunningCoordinate_N /= RotationDivisionNum;
				axialTorqueSum /= RotationDivisionNum;
				MaxAbsForce_N = Math.Sqrt(maxCuttingForceNorm2);
				AvgAbsForce_N = AvgForceToToolOnToolRunningCoordinate_N.Length;
				// For a clockwise spindle this is axialTorqueSum times speed; for
				// counter-clockwise it is the negative. Example: clockwise, mean torque 2 Nm at
				// 100 rad/s gives 200 W.
				AxialPower_W = -axialTorqueSum * s.SpindleSpeed_radds * (isClockwise ? -1 : 1);
				// 让和Given旋转角度参数无关
				MaxAbsForceSlopeMultipiedByGivenRotationInterval = Math.Sqrt(MaxAbsForceSlopeMultipiedByGivenRotationInterval) * RotationDivisionNum / 720;
			}

			{
				var ccts_Nm = luggage?.GetMomentsAboutToolTipOnSpindleRotationCoordinate_Nm();
				// Takes the maximum of the squared lengths and then one square root. A null
				// luggage gives 0.
				MaxMomentAboutToolTip_Nm = ccts_Nm?.Select(cctsi => cctsi.LengthSquare).Max().SelfInvoke(Math.Sqrt)
					?? default;
			}
			{
				var ccts2_Nm = luggage?
					.GetMomentsToToolAboutObservationPointOnSpindleRotationCoordinate_Nm(millingTool);
				MaxMomentAboutSensor_Nm = ccts2_Nm?.Select(cctsi => cctsi.LengthSquare).Max().SelfInvoke(Math.Sqrt)
					?? default;
			}
			// Falls back to 0 when there is no luggage.
			YieldingStressRatio = luggage?.GetYieldingStressRatio(millingTool) ?? 0;
			{
				var ccts_Nm = luggage?.GetMomentsAboutToolTipOnSpindleRotationCoordinate_Nm();
				AvgMomentAboutToolTip_Nm = ccts_Nm?.Select(cctsi => cctsi.Length).Average() ?? default;
			}
			{
				var ccts2_Nm = luggage?
					.GetMomentsToToolAboutObservationPointOnSpindleRotationCoordinate_Nm(millingTool);
				// Averages the absolute value of each component, while the next line averages
				// vector lengths.
				AvgAbsMomentAboutSensorVec3d_Nm = ccts2_Nm?.Select(cctsi => cctsi.GetEachValueAbs()).Average() ?? Vec3d.Zero;
				AvgMomentAboutSensor_Nm = ccts2_Nm?.Select(cctsi => cctsi.Length).Average() ?? default;
			}
			{
				var ccts_Nm = luggage?.GetMomentsAboutToolTipOnSpindleRotationCoordinate_Nm();
				AvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm
					= ccts_Nm?.Select(cctsi => Math.Abs(cctsi.x)).Average() ?? default;
			}
			{
				var ccts2_Nm = luggage?
					.GetMomentsToToolAboutObservationPointOnSpindleRotationCoordinate_Nm(millingTool);
				AvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm
					= ccts2_Nm?.Select(cctsi => Math.Abs(cctsi.x)).Average() ?? default;
			}
			{
				var ccts_Nm = luggage?.GetMomentsAboutToolTipOnSpindleRotationCoordinate_Nm();
				AvgAbsTorqueOnSpindleRotationCoordinate_Nm = ccts_Nm?.Select(cctsi => Math.Abs(cctsi.z)).Average() ?? default;
			}
			{
				AvgMomentAboutToolTipOnToolRunningCoordinate_Nm = luggage?
						.MomentsToToolAboutToolTipOnToolRunningCoordinate_Nm?
						.Average() ?? Vec3d.Zero;
				// Each sample is rotated into program coordinates without translation before
				// averaging, since moments are direction vectors.
				AvgMomentAboutToolTipOnProgramCoordinate_Nm = luggage?
					.MomentsToToolAboutToolTipOnToolRunningCoordinate_Nm?
					.Select(v => v.GetMulWithoutTrans(s.CdnTransformToolRunningToProgram))
					.Average() ?? Vec3d.Zero;
				// Averages the length of the XY part, the moment at right angles to the tool axis.
				AvgMomentXyAboutObservationPoint = luggage?
					.GetMomentsToToolAboutObservationPointOnSpindleRotationCoordinate_Nm(millingTool)?
					.Select(v => v.XY.Length).Average() ?? default;
			}

			// When the contact edge is shorter than the pressure evaluation depth, no plastic
			// depth is computed.
			if(AvgContactEdgeLengthPerFlute_mm < MillingForceUtil.PressureEvaluationDepth_mm) {
				WorkpiecePlasticDepth_mm = 0;
			} else {
				// A negative radial force selects compressive strength. Example: F=-100 N and L=2
				// mm give stress_MPa of about -31.83; with a strength of 300 the depth is about
				// 0.106.
				var stress = AvgRadialForcePerFluteToTool_N < 0 ?
					workpiece.CompressiveYieldStrength_MPa : workpiece.TensileYieldStrength_MPa;
				var stress_MPa = AvgRadialForcePerFluteToTool_N * 2
					/ (AvgContactEdgeLengthPerFlute_mm * Math.PI);
				WorkpiecePlasticDepth_mm = -stress_MPa / stress;
			}
			CalMaxForceOnToolRunningCoordinate_N(luggage);
			CalDeltaTipDeflection(millingTool, luggage);
		}

		// 在当前的铣削力大小和Machine的情况下，可以计算出总共输出的功率
		public double GetAxialPowerTakenByWorkpiece_W() {
			return AxialPower_W;
		}

		public double GetAbsAxialPower_W() => Math.Abs(GetAxialPowerTakenByWorkpiece_W());
		/// <summary>
		/// Example: 800 W of axial power at 0.8 efficiency needs 1000 W of input.
		/// </summary>
		public double GetInputSpindlePower_W(SpindleCapability spindleCapability) => GetAbsAxialPower_W() / spindleCapability.EnergyEfficiency;

		public Vec3d MaxCompetingCuttingForceOnToolRunningCoordinate_N { get; private set; } = null!;
		public Vec3d GetAvgForceToWorkpieceOnProgramCoordinate(MachineMotionStep machineStep) {
			var cF = AvgForceToToolOnToolRunningCoordinate_N;
			// Negated because the workpiece takes the reaction to the force on the tool. It is
			// rotated without translation into program coordinates.
			var workpieceRelCF = -cF.GetMulWithoutTrans(machineStep.CdnTransformToolRunningToProgram);
			return workpieceRelCF;
		}
		public double MaxMomentAboutToolTip_Nm { get; private set; }
		public double MaxMomentAboutSensor_Nm { get; private set; }
		// 所有齿里面最大的应力比率
		public double YieldingStressRatio { get; private set; } // 作用力方向上各个Section应力比率最大值

		public double AvgMomentAboutToolTip_Nm { get; private set; }
		public Vec3d AvgAbsMomentAboutSensorVec3d_Nm { get; private set; } // 测力仪坐标系下作用力力矩绝对值分量的平均值
		public double AvgMomentAboutSensor_Nm { get; private set; }

		public double AvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm { get; private set; }
		public double AvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm { get; private set; }
		public double AvgAbsTorqueOnSpindleRotationCoordinate_Nm { get; private set; }
		public Vec3d AvgMomentAboutToolTipOnToolRunningCoordinate_Nm { get; private set; }
		public Vec3d AvgMomentAboutToolTipOnProgramCoordinate_Nm { get; private set; }
		public double AvgMomentXyAboutObservationPoint { get; private set; }

		/// <summary>
		/// Leaves DeltaTipDeflectionOnToolRunningCoordinate_mm unset when the luggage or its
		/// deflection list is null.
		/// </summary>
		private void CalDeltaTipDeflection(IMachiningTool millingTool, MillingForceLuggage? luggage) {
			var deflectionList = luggage?.GetTipDeflectionOnToolRunningCoordinateList_mm(millingTool);
			if(deflectionList == null) {
				return;
			}

			// Each axis takes its own extreme, so the min and max components can come from
			// different samples. Example: x values 0.01, 0.03 and 0.02 give an x range of 0.02.
			var minDeflection = new Vec3d(Enumerable.Range(0, 3).Select(
				d => deflectionList.Select(v => v.At(d)).Min()
			));
			var maxDeflection = new Vec3d(Enumerable.Range(0, 3).Select(
				d => deflectionList.Select(v => v.At(d)).Max()
			));

			DeltaTipDeflectionOnToolRunningCoordinate_mm = maxDeflection - minDeflection;
		}

		public Vec3d DeltaTipDeflectionOnToolRunningCoordinate_mm { get; private set; }
		/// <summary>
		/// Multiplies the beam compliance by the peak-force sample, component by component. A null
		/// tool returns null and caches nothing.
		/// </summary>
		public Vec3d GetMaxTipDeflectionOnToolRunningCoordinate_mm(IMachiningTool? millingTool) {
			if(SpecMaxDeflectOfToolOnToolRunningCoordinate_mm != null) {
				return SpecMaxDeflectOfToolOnToolRunningCoordinate_mm;
			}

			if(millingTool == null) {
				return null;
			}
			var Fti = maxCuttingForce!;
			return SpecMaxDeflectOfToolOnToolRunningCoordinate_mm = MillingForceUtil.GetCutterBeamCompliance_mm_per_N(millingTool)
				.GetMulEach(Fti);
		}

		/// <summary>
		/// The caller passes the tip deflection as Fti. The cross product with (0,0,h) gives a
		/// rotation axis at right angles to both the tool axis and the deflection. The angle is
		/// minus the horizontal deflection divided by h, and the rotation pivots about height h.
		/// This is combined with a shift along z by the deflection's z part.
		/// </summary>
		private static Mat4d GetToolTipRelativeToModelTransform(MillingTool mt, Vec3d Fti) {
			var Fni = new Vec3d(0, 0, mt.ExposedCutterHeight_mm).GetCross(Fti);
			var Fl = Fni.Length;
			var deflectAngle_rad = -Math.Sqrt(MathUtil.Square(Fti.X) + MathUtil.Square(Fti.Y))
				/ mt.ExposedCutterHeight_mm;
			Mat4d deflectMat
				= new Mat4d(new Vec3d(0, 0, Fti.z))
					* new Mat4d(new AxisAngle4d(Fni / Fl, deflectAngle_rad), new Vec3d(0, 0, mt.ExposedCutterHeight_mm));
			return deflectMat;
		}

		/// <summary>
		/// Returns the value stored by CalPhysics; none of the parameters are used.
		/// </summary>
		public double GetMaxAbsForceSlope_NdDeg(MachiningToolHouse toolHouse, WorkpieceMaterial workpieceMaterial,
			MachineMotionStep machineStep, Func<MillingForceLuggage?> luggageFunc) {
			return MaxAbsForceSlopeMultipiedByGivenRotationInterval;
		}

		public int GetIndexAtMaxCuttingForce() {
			return maxCuttingForceIndex;
		}

		public Vec3d MaxForceOnToolRunningCoordinate_N { get; private set; }
		
		private void CalMaxForceOnToolRunningCoordinate_N(MillingForceLuggage? luggage) {
			var iMax = GetIndexAtMaxCuttingForce();
			if(iMax < 0) {
				return;
			}
			MaxForceOnToolRunningCoordinate_N = luggage?.CuttingForcesToToolOnToolRunningCoordinate_N[iMax];
		}

		/// <summary>
		/// Returns null for tools that are not MillingTool, and identity when the deflection is
		/// null or zero.
		/// </summary>
		public Mat4d GetMaxDeflectionTransformOnToolRunningCoordinate(IMachiningTool millingTool_, WorkpieceMaterial workpieceMaterial, MachineMotionStep machineStep, Func<MillingForceLuggage?> luggageFunc) {
			if(!(millingTool_ is MillingTool mt)) {
				return null;
			}
			var maxDeflection = GetMaxTipDeflectionOnToolRunningCoordinate_mm(mt);
			if(maxDeflection == null || maxDeflection.IsZero) {
				return Mat4d.Idt;
			}
			return GetToolTipRelativeToModelTransform(mt, maxDeflection);
		}

		/// <summary>
		/// Takes the horizontal direction of the transform's translation and scales it to half the
		/// effective cutting diameter. It then maps that point through the transform, giving the
		/// deflected bottom edge point on that side.
		/// </summary>
		private static Vec3d GetToolTipSetRefCutter(MillingTool mt, Mat4d deflectMat) {
			Vec3d deflectVec;
			if(!(mt.Cutter is MillingCutter mc)) {
				return null;
			}
			var toolEnd = deflectMat.Trans;
			var radius = mc.EffectiveCuttingDiameter_mm;
			deflectVec = new Vec3d(toolEnd.X, toolEnd.Y, 0).GetNormalized() * (radius / 2) * deflectMat;
			return deflectVec;
		}

		/// <summary>
		/// Once computed, the value is cached and returned for any later arguments.
		/// </summary>
		public Vec3d GetMaxBottomEdgeDeflectionOnToolRunningCoordinate_mm(IMachiningTool millingTool, WorkpieceMaterial workpieceMaterial, MachineMotionStep machineStep, Func<MillingForceLuggage?> luggageFunc) {
			if(SpecMaxDeflectOfBottomEdgeOnToolRunningCoordinate_mm != null) {
				return SpecMaxDeflectOfBottomEdgeOnToolRunningCoordinate_mm;
			}
			if(!(millingTool is MillingTool fmt)) {
				return null;
			}
			var deflectMat = GetMaxDeflectionTransformOnToolRunningCoordinate(millingTool, workpieceMaterial, machineStep, luggageFunc);
			SpecMaxDeflectOfBottomEdgeOnToolRunningCoordinate_mm = GetToolTipSetRefCutter(fmt, deflectMat);
			return SpecMaxDeflectOfBottomEdgeOnToolRunningCoordinate_mm;
		}

		public Mat4d GetDeflectionTransformOnWorkpieceGeomCoordinate(IMachiningTool millingTool, WorkpieceMaterial workpieceMaterial, MachineMotionStep machineStep, Func<MillingForceLuggage?> luggageFunc) {
			// A null transform becomes identity. The deflection is then placed between the two
			// coordinate transforms, so it is expressed in workpiece geometry coordinates.
			var deflectMat = GetMaxDeflectionTransformOnToolRunningCoordinate(millingTool, workpieceMaterial, machineStep, luggageFunc)
				?? Mat4d.Idt;
			return machineStep.CdnTransformWorkpieceGeomToToolRunning * deflectMat
				* machineStep.CdnTransformToolRunningToWorkpieceGeom;
		}
	}
}
