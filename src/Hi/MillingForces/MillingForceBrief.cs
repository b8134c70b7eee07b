/*
 * Summarizes one milling step's force simulation. Callers set scalar cutting inputs such as chip
 * volume, chip thickness and engagement. ComputeForces then reduces per-rotation-sample force and
 * moment lists from a MillingForceLuggage into averages, maxima, spindle power, stress figures and
 * a tip deflection range. Getters turn these results into program-coordinate forces, deflection
 * transforms, bottom-edge offsets and spindle torque and power ratios, giving 0 for a no-cut brief
 * and NaN or null when results or inputs are missing. One ready flag lets ComputeForces run once
 * per instance and gates the result getters. WriteBin and the reading constructors share one fixed
 * field order, so they must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Localization;
using Hi.Common;
using Hi.Geom;
using NormeTo;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.Milling;
using Hi.Milling.Cutters;
using Hi.Milling.MillingTools;
using DrameLio;
using Hi.Physics;

namespace Hi.MillingForces;

/// <summary>
/// Inputs are set through internal setters; computed results only through ComputeForces, SetNoCut
/// or the binary reader.
/// </summary>
public class MillingForceBrief : IWriteBin
{

	private bool _mIsNoCut;

	/// <summary>
	/// 是否是无切削的
	/// </summary>
	public bool IsNoCut
	{
		get => _mIsNoCut;
		private set => _mIsNoCut = value;
	}

	private int _mRotationDivisionNum;

	/// <summary>
	/// RotationDivisionNum stays 0 here, so both rotation angle intervals come out as positive
	/// infinity until a value is read or set.
	/// </summary>
	public MillingForceBrief() {}

	public MillingForceBrief(int rotationDivisionNum) => RotationDivisionNum = rotationDivisionNum;

	/// <summary>
	/// Builds a brief that needs no force computation: every result getter treats it as zero
	/// cutting.
	/// </summary>
	public static MillingForceBrief NoCut(int rotationDivisionNum)
	{
		var     obj = new MillingForceBrief(rotationDivisionNum);
		obj.SetNoCut();
		return obj;
	}

	/// <summary>
	/// Raising the ready flag at the end makes any later ComputeForces call return at once, so the
	/// zeroed results are never overwritten.
	/// </summary>
	private void SetNoCut()
	{
		// Negative infinity rather than null marks the relief-face check as done, so
		// IsReliefFaceCollided reports false instead of null.
		ReliefFaceCollidingSpeed_mmds = double.NegativeInfinity;
		IsNoCut                       = true;

		// Zero rather than the NaN default makes SelectEngagementValue(true) return 0 instead of
		// falling back to the primary engagement.
		SetSecondaryEngagement(0);
		AvgForceToToolOnToolRunningCoordinate_N                 = vec3d_t.Zero;
		MaxForceOnToolRunningCoordinate_N                       = vec3d_t.Zero;
		AvgAbsMomentAboutSensorVec3d_Nm                         = vec3d_t.Zero;
		AvgMomentAboutToolTipOnToolRunningCoordinate_Nm         = vec3d_t.Zero;
		DeltaTipDeflectionOnToolRunningCoordinate_mm = vec3d_t.Zero;
		_mMomentCompsReady = true;
	}

	/// <summary>
	/// 浅拷贝
	/// </summary>
	/// <returns></returns>
	internal MillingForceBrief CopyBrief()
	{
		// Copies only the input values and the three engagements; the ready flag stays false, so
		// ComputeForces can fill the results again on the copy.
		var result = new MillingForceBrief(RotationDivisionNum)
					 {
						 AvgContactEdgeLengthPerFlute_mm    = AvgContactEdgeLengthPerFlute_mm,
						 AvgRadialForcePerFluteToTool_N     = AvgRadialForcePerFluteToTool_N,
						 RakeFaceCycleAvgContactArea_mm2    = RakeFaceCycleAvgContactArea_mm2,
						 ChipVolume_mm3                     = ChipVolume_mm3,
						 UncutChipThickness_mm              = UncutChipThickness_mm,
						 ChipThickness_mm                   = ChipThickness_mm,
						 FrictionPower_W                    = FrictionPower_W,
						 FrictionCoefficient                = FrictionCoefficient,
						 CuttingForceHeightFromToolTip_mm           = CuttingForceHeightFromToolTip_mm,
					 };
		result.SetPrimaryEngagement(GetPrimaryEngagement());
		result.SetSecondaryEngagement(GetSecondaryEngagement());
		result.SetTertiaryEngagement(GetTertiaryEngagement());
		result.ReliefFaceCollidingSpeed_mmds = ReliefFaceCollidingSpeed_mmds;

		return result;
	}

	/// <summary>
	/// 该信息是根据哪个转速划分进行的仿真
	/// </summary>
	public int RotationDivisionNum
	{
		get => _mRotationDivisionNum;
		private set => _mRotationDivisionNum = value;
	}

	/// <summary>
	/// Angle between neighbouring samples; for 360 divisions this is 2π/360, about 0.01745 rad, and
	/// the degree form below is 1°.
	/// </summary>
	public double RotationAngleInterval_rad => Math.PI * 2 / RotationDivisionNum;

	public double RotationAngleInterval_deg => 360d / RotationDivisionNum;

	private double _mAvgContactEdgeLengthPerFlute_mm;

	/// <summary>
	/// 平均的 单齿 切削刃切削长度
	/// [mm]
	/// </summary>
	public double AvgContactEdgeLengthPerFlute_mm
	{
		get => _mAvgContactEdgeLengthPerFlute_mm;
		internal set => _mAvgContactEdgeLengthPerFlute_mm = value;
	}

	private double _mAvgRadialForcePerFluteToTool_N;

	public double AvgRadialForcePerFluteToTool_N
	{
		get => _mAvgRadialForcePerFluteToTool_N;
		internal set => _mAvgRadialForcePerFluteToTool_N = value;
	}

	private double _mRakeFaceCycleAvgContactArea_mm2;

	/// <summary>
	/// 前刀面一个循环期间相对于切削刃旋转坐标系的平均接触面积（循环：整个铣刀回转一周）
	/// </summary>
	public double RakeFaceCycleAvgContactArea_mm2
	{
		get => _mRakeFaceCycleAvgContactArea_mm2;
		internal set => _mRakeFaceCycleAvgContactArea_mm2 = value;
	}

	private double _mChipVolume_mm3;

	/// <summary>
	/// 在计算过程中切削的材料总体积
	/// （一般认为这些体积就是被刀具切削下来的屑的体积）
	/// [mm³]
	/// </summary>
	public double ChipVolume_mm3
	{
		get => _mChipVolume_mm3;
		internal set => _mChipVolume_mm3 = value;
	}

	private double _mUncutChipThickness_mm;

	/// <summary>
	/// 与既定切削参数一致，没有考虑前刀面滑移的，切削而成的理论的切屑厚度
	/// </summary>
	public double UncutChipThickness_mm
	{
		get => _mUncutChipThickness_mm;
		internal set => _mUncutChipThickness_mm = value;
	}

	private double _mChipThickness_mm;

	/// <summary>
	/// 与既定切削参数一致，考虑前刀面滑移的，切削而成的切屑平均厚度
	/// </summary>
	public double ChipThickness_mm
	{
		get => _mChipThickness_mm;
		internal set => _mChipThickness_mm = value;
	}

	/// <summary>
	/// 轴向功率减去前刀面摩擦功率后的余功率
	/// </summary>
	/// <returns></returns>
	public double PowerWithoutFriction_W() => GetAxialPowerTakenByWorkpiece_W() - FrictionPower_W;

	private double _mFrictionPower_W;

	/// <summary>
	/// 在切屑厚度为 <see cref="ChipThickness_mm"/> 的情况下，考虑了前刀面摩擦系数后的摩擦功率
	/// </summary>
	public double FrictionPower_W
	{
		get => _mFrictionPower_W;
		internal set => _mFrictionPower_W = value;
	}

	private double _mFrictionCoefficient;

	public double FrictionCoefficient
	{
		get => _mFrictionCoefficient;
		internal set => _mFrictionCoefficient = value;
	}

	/// <summary>
	/// NaN until a caller sets it; the stress report and the tip deflection computations all
	/// receive this height.
	/// </summary>
	public double CuttingForceHeightFromToolTip_mm { get; internal set; } = double.NaN;

	private double _mPrimaryEngagement;

	internal double GetPrimaryEngagement() => _mPrimaryEngagement;

	internal void SetPrimaryEngagement(double value) => _mPrimaryEngagement = value;

	/// <summary>
	/// NaN means "no secondary value"; SelectEngagementValue falls back to the primary value in
	/// that case.
	/// </summary>
	private double _mSecondaryEngagement = double.NaN;

	internal double GetSecondaryEngagement() => _mSecondaryEngagement;

	internal void SetSecondaryEngagement(double value) => _mSecondaryEngagement = value;

	/// <summary>
	/// Example: with primary 0.4 and secondary NaN, both true and false return 0.4; with secondary
	/// 0.3, true returns 0.3.
	/// </summary>
	internal double SelectEngagementValue(bool useSecondary)
	{
		if (!useSecondary || double.IsNaN(GetSecondaryEngagement()))
		{
			return GetPrimaryEngagement();
		}
		return GetSecondaryEngagement();
	}

	private double _mTertiaryEngagement;

	internal double GetTertiaryEngagement() => _mTertiaryEngagement;

	internal void SetTertiaryEngagement(double value) => _mTertiaryEngagement = value;

	/// <summary>
	/// Raised at the start of ComputeForces, by SetNoCut, or read from a stream; the deflection and
	/// spindle ratio getters return null or NaN while it is false.
	/// </summary>
	private bool _mMomentCompsReady;

	internal bool GetComputedFlag() => _mMomentCompsReady;

	#region 刀具受力相关

	private vec3d_t? _mAvgForceToToolOnToolRunningCoordinate_N;

	public vec3d_t? AvgForceToToolOnToolRunningCoordinate_N
	{
		get => _mAvgForceToToolOnToolRunningCoordinate_N;
		private set => _mAvgForceToToolOnToolRunningCoordinate_N = value;
	}

	/// <summary>
	/// Both magnitudes read 0 while the vectors are null, that is before ComputeForces or a read
	/// fills them.
	/// </summary>
	public double MaxAbsForce_N => MaxForceOnToolRunningCoordinate_N?.Length ?? 0;

	public double AvgAbsForce_N => AvgForceToToolOnToolRunningCoordinate_N?.Length ?? 0;

	private double _mMaxAxialTorqueOnToolRunningCoordinateZero_Nm;

	public double MaxAxialTorqueOnToolRunningCoordinateZero_Nm
	{
		get => _mMaxAxialTorqueOnToolRunningCoordinateZero_Nm;
		private set => _mMaxAxialTorqueOnToolRunningCoordinateZero_Nm = value;
	}

	/// <summary>
	/// Treats the mean radial force per flute as a line load over the contact length and divides by
	/// the yield strength, giving mm from N/mm over MPa. Example: force -100 N, length 2 mm,
	/// compressive strength 300 MPa gives -(2·-100/(2π))/300 ≈ 0.106 mm. A negative (pressing)
	/// force selects the compressive strength; a positive force gives a negative depth. Contact
	/// lengths below the evaluation depth return 0 before the material is checked, so a null
	/// material yields NaN only for longer contacts.
	/// </summary>
	public double GetWorkpiecePlasticDepth_mm(WorkpieceMaterial workpieceMaterial)
	{
		if (IsNoCut)
		{
			return 0;
		}
		if (AvgContactEdgeLengthPerFlute_mm < MillingForceUtil.PressureEvaluationDepth_mm)
		{
			return 0;
		}
		if (workpieceMaterial == null)
		{
			return double.NaN;
		}
		var yieldStrength_MPa = AvgRadialForcePerFluteToTool_N < 0
									? workpieceMaterial.CompressiveYieldStrength_MPa
									: workpieceMaterial.TensileYieldStrength_MPa;
		return -(2 * AvgRadialForcePerFluteToTool_N / (AvgContactEdgeLengthPerFlute_mm * Math.PI)) / yieldStrength_MPa;
	}

	/// <summary>
	/// Public entry that runs the force reduction at the step's own spindle speed, that is with a
	/// speed factor of 1.
	/// </summary>
	public void BuildNonSeqExtension(IMachiningTool millingTool, MachineMotionStep machineStep, MillingForceLuggage luggage, MillingToolPhysicsPack physicsPack = null)
	{
		ComputeForces(millingTool, machineStep, luggage, physicsPack, 1);
	}

	/// <summary>
	/// Expects at least RotationDivisionNum entries in both the force and moment lists of the
	/// luggage, one per rotation sample. It fills the average force, max axial torque and spindle
	/// power in one pass, then the rotated moment statistics, the stress report, the refined max
	/// force and the tip deflection range.
	/// </summary>
	internal void ComputeForces(IMachiningTool millingTool, MachineMotionStep machineStep, MillingForceLuggage luggage, MillingToolPhysicsPack physicsPack, double spindleSpeedFactor)
	{
		// The flag is raised before any work, so each instance computes at most once and later
		// calls, even with other arguments, return the first results.
		if (_mMomentCompsReady)
		{
			return;
		}
		_mMomentCompsReady = true;

		var isCw     = machineStep.GetSpindleDirection() == SpindleDirection.CW;
		var forceSum = vec3d_t.Zero;
		var forces   = luggage.CuttingForcesToToolOnToolRunningCoordinate_N;
		var moments  = luggage.MomentsToToolAboutToolTipOnToolRunningCoordinate_Nm;
		MaxAxialTorqueOnToolRunningCoordinateZero_Nm = 0;
		// maxForceIndex stays -1 when every sample is a zero vector; RefineMaxForce then leaves
		// the max force null.
		double maxForceLengthSquare = 0;
		double torqueSum            = 0;
		var    maxForceIndex        = -1;
		for (var i = 0; i < RotationDivisionNum; i++)
		{
			var force        = forces[i];
			var lengthSquare = force.LengthSquare;
			forceSum += force;
			if (maxForceLengthSquare < lengthSquare)
			{
				maxForceIndex        = i;
				maxForceLengthSquare = lengthSquare;
			}
			// The maximum uses the absolute axial moment, while the sum below keeps the sign so
			// that opposite torques cancel in the mean.
			var absTorque = Math.Abs(moments[i].z);
			if (MaxAxialTorqueOnToolRunningCoordinateZero_Nm < absTorque)
			{
				MaxAxialTorqueOnToolRunningCoordinateZero_Nm = absTorque;
			}
			torqueSum += moments[i].Z;
		}
		forceSum /= RotationDivisionNum;
		AvgForceToToolOnToolRunningCoordinate_N = forceSum;
		torqueSum /= RotationDivisionNum;
		// Power is the mean axial torque times the scaled spindle speed, sign-flipped once and
		// again for clockwise rotation. Example: mean torque -2 Nm at 100 rad/s with factor 1
		// gives -200 W for CW and 200 W otherwise.
		_mSpindlePower = -torqueSum * (machineStep.SpindleSpeed_radds * spindleSpeedFactor) * (isCw ? -1 : 1);

		// The same rotation steps are applied to the tip moments and to the sensor moments, so
		// both sets are expressed in the same rotating frame.
		var rotations       = MillingForceLuggage.CreateRotationSteps(moments.Count);
		var momentsAboutTip = MillingForceLuggage.ApplyRotations(moments, rotations);
		var momentsAboutSensor = MillingForceLuggage.ApplyRotations(
			luggage.ComputeMoments(new vec3d_t(0, 0, MillingForceLuggage.GetObservationHeight(millingTool, physicsPack)), forces),
			rotations);

		// The maximum is taken over squared lengths and the square root applied once at the end;
		// an empty moment list makes LINQ Max throw.
		MaxMomentAboutToolTip_Nm = momentsAboutTip.Select(m => m.LengthSquare).Max().SelfInvoke(Math.Sqrt);
		MaxMomentAboutSensor_Nm  = momentsAboutSensor.Select(m => m.LengthSquare).Max().SelfInvoke(Math.Sqrt);

		var stressReport = luggage.ComputeStressReport(millingTool, forces, CuttingForceHeightFromToolTip_mm);
		StressRatio             = stressReport.Ratio;
		StressCriticalHeight_mm = stressReport.CriticalHeight_mm;
		StressCriticalZone      = stressReport.CriticalZone;
		StressOnsetHeight_mm    = stressReport.OnsetHeight_mm;
		StressOnsetZone         = stressReport.OnsetZone;

		AvgMomentAboutToolTip_Nm        = momentsAboutTip.Average(m => m.Length);
		AvgAbsMomentAboutSensorVec3d_Nm = MathUtil.Average(momentsAboutSensor.Select(m => m.GetEachValueAbs()));
		AvgMomentAboutSensor_Nm         = momentsAboutSensor.Average(m => m.Length);
		AvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm = momentsAboutTip.Average(m => Math.Abs(m.x));
		AvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm  = momentsAboutSensor.Average(m => Math.Abs(m.x));
		AvgAbsTorqueOnSpindleRotationCoordinate_Nm              = momentsAboutTip.Average(m => Math.Abs(m.z));
		// Unlike the averages above, this one is taken over the unrotated moments, keeping the
		// tool running frame.
		AvgMomentAboutToolTipOnToolRunningCoordinate_Nm         = MathUtil.Average(moments);
		AvgMomentXyAboutObservationPoint = momentsAboutSensor.Average(m => m.XY.Length);

		RefineMaxForce(forces, maxForceIndex, maxForceLengthSquare);
		ComputeDeltaTipDeflection(millingTool, luggage, physicsPack, forces);
	}

	public vec3d_t? GetAvgForceToWorkpieceOnProgramCoordinate(MachineMotionStep machineStep)
	{
		// The tool force is negated to give the reaction on the workpiece, then only rotated,
		// without translation, into program coordinates; null before any computation.
		if (AvgForceToToolOnToolRunningCoordinate_N is not { } avgForce)
		{
			return null;
		}
		return -avgForce.GetMulWithoutTrans(machineStep.CdnTransformToolRunningToProgram);
	}

	public vec3d_t? GetAvgMomentAboutToolTipOnProgramCoordinate_Nm(MachineMotionStep machineStep)
	{
		// A no-cut brief answers zero even when the step is null, since nothing needs
		// transforming.
		if (IsNoCut)
		{
			return vec3d_t.Zero;
		}
		if (machineStep == null)
		{
			return null;
		}
		return AvgMomentAboutToolTipOnToolRunningCoordinate_Nm?.GetMulWithoutTrans(machineStep.CdnTransformToolRunningToProgram);
	}

	private vec3d_t? _mMaxForceOnToolRunningCoordinate_N;

	public vec3d_t? MaxForceOnToolRunningCoordinate_N
	{
		get => _mMaxForceOnToolRunningCoordinate_N;
		private set => _mMaxForceOnToolRunningCoordinate_N = value;
	}

	/// <summary>
	/// 相对容差，用于判断最大切削力附近的力是否彼此不同
	/// </summary>
	internal const double ForceRelativeTolerance = 1e-9;

	/// <summary>
	/// Keeps the sampled max force when every near-max sample equals it within tolerance. Otherwise
	/// it averages the near-max samples and rescales only their XY part so the result keeps the
	/// peak length and the averaged Z. Example: samples (3,4,0) and (4,3,0), both of squared length
	/// 25, average to (3.5,3.5,0); XY squared is 24.5, scale 5/√24.5 ≈ 1.0102, result ≈
	/// (3.536,3.536,0) of length 5.
	/// </summary>
	private void RefineMaxForce(List<vec3d_t> forces, int maxForceIndex, double maxForceLengthSquare)
	{
		if (maxForceIndex < 0)
		{
			return;
		}
		var maxForce = forces[maxForceIndex];
		MaxForceOnToolRunningCoordinate_N = maxForce;
		var nearMaxLengthSquare = maxForceLengthSquare * 0.999999999;
		var tolerance           = maxForceLengthSquare * ForceRelativeTolerance;
		var nearMaxSum          = vec3d_t.Zero;
		var nearMaxCount        = 0;
		var hasDistinctForce    = false;
		for (var i = 0; i < RotationDivisionNum; i++)
		{
			var force = forces[i];
			if (force.LengthSquare >= nearMaxLengthSquare)
			{
				nearMaxSum += force;
				nearMaxCount++;
				if ((force - maxForce).LengthSquare > tolerance)
				{
					hasDistinctForce = true;
				}
			}
		}
		if (!hasDistinctForce)
		{
			return;
		}
		var avgForce       = nearMaxSum / nearMaxCount;
		var xyLengthSquare = avgForce.X * avgForce.X + avgForce.Y * avgForce.Y;
		// Written as a negated comparison so a NaN XY length also keeps the sampled maximum.
		if (!(xyLengthSquare > tolerance))
		{
			return;
		}
		var z     = avgForce.Z;
		// Clamping at zero keeps the square root real when the averaged Z alone already reaches
		// the peak length.
		var scale = Math.Sqrt(Math.Max(maxForceLengthSquare - z * z, 0)) / Math.Sqrt(xyLengthSquare);
		MaxForceOnToolRunningCoordinate_N = new vec3d_t(avgForce.X * scale, avgForce.Y * scale, z);
	}

	/// <summary>
	/// Stays 0 until ComputeForces runs, so the power getters and PowerWithoutFriction_W read 0
	/// before that.
	/// </summary>
	private double _mSpindlePower;

	public double GetAxialPowerTakenByWorkpiece_W() => _mSpindlePower;

	public double GetAbsAxialPower_W() => Math.Abs(GetAxialPowerTakenByWorkpiece_W());

	public double GetInputSpindlePower_W(SpindleCapability spindleCapability) =>
		GetInputSpindlePower_W(spindleCapability, GetAbsAxialPower_W());

	/// <summary>
	/// Divides the shaft power by the spindle efficiency; 800 W at efficiency 0.8 gives 1000 W. A
	/// null capability gives NaN.
	/// </summary>
	public static double GetInputSpindlePower_W(SpindleCapability spindleCapability, double absAxialPower_W)
	{
		if (spindleCapability != null)
		{
			return absAxialPower_W / spindleCapability.EnergyEfficiency;
		}
		return double.NaN;
	}

	private double _mMaxMomentAboutToolTip_Nm;

	public double MaxMomentAboutToolTip_Nm
	{
		get => _mMaxMomentAboutToolTip_Nm;
		private set => _mMaxMomentAboutToolTip_Nm = value;
	}

	private double _mMaxMomentAboutSensor_Nm;

	public double MaxMomentAboutSensor_Nm
	{
		get => _mMaxMomentAboutSensor_Nm;
		private set => _mMaxMomentAboutSensor_Nm = value;
	}

	private double _mStressRatio;

	public double StressRatio
	{
		get => _mStressRatio;
		private set => _mStressRatio = value;
	}

	[Obsolete("Renamed to StressRatio.")]
	public double YieldingStressRatio => StressRatio;

	/// <summary>
	/// NaN default also survives reads of marker 2 streams, which carry no stress heights or zones.
	/// </summary>
	private double _mStressCriticalHeight_mm = double.NaN;

	public double StressCriticalHeight_mm
	{
		get => _mStressCriticalHeight_mm;
		private set => _mStressCriticalHeight_mm = value;
	}

	private CutterBeamZone _mStressCriticalZone;

	public CutterBeamZone StressCriticalZone
	{
		get => _mStressCriticalZone;
		private set => _mStressCriticalZone = value;
	}

	private double _mStressOnsetHeight_mm = double.NaN;

	public double StressOnsetHeight_mm
	{
		get => _mStressOnsetHeight_mm;
		private set => _mStressOnsetHeight_mm = value;
	}

	private CutterBeamZone _mStressOnsetZone;

	public CutterBeamZone StressOnsetZone
	{
		get => _mStressOnsetZone;
		private set => _mStressOnsetZone = value;
	}

	private double _mAvgMomentAboutToolTip_Nm;

	public double AvgMomentAboutToolTip_Nm
	{
		get => _mAvgMomentAboutToolTip_Nm;
		private set => _mAvgMomentAboutToolTip_Nm = value;
	}

	private vec3d_t? _mAvgAbsMomentAboutSensorVec3d_Nm;

	public vec3d_t? AvgAbsMomentAboutSensorVec3d_Nm
	{
		get => _mAvgAbsMomentAboutSensorVec3d_Nm;
		private set => _mAvgAbsMomentAboutSensorVec3d_Nm = value;
	}

	private double _mAvgMomentAboutSensor_Nm;

	public double AvgMomentAboutSensor_Nm
	{
		get => _mAvgMomentAboutSensor_Nm;
		private set => _mAvgMomentAboutSensor_Nm = value;
	}

	private double _mAvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm;

	public double AvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm
	{
		get => _mAvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm;
		private set => _mAvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm = value;
	}

	private double _mAvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm;

	public double AvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm
	{
		get => _mAvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm;
		private set => _mAvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm = value;
	}

	private double _mAvgAbsTorqueOnSpindleRotationCoordinate_Nm;

	public double AvgAbsTorqueOnSpindleRotationCoordinate_Nm
	{
		get => _mAvgAbsTorqueOnSpindleRotationCoordinate_Nm;
		private set => _mAvgAbsTorqueOnSpindleRotationCoordinate_Nm = value;
	}

	private vec3d_t? _mAvgMomentAboutToolTipOnToolRunningCoordinate_Nm;

	public vec3d_t? AvgMomentAboutToolTipOnToolRunningCoordinate_Nm
	{
		get => _mAvgMomentAboutToolTipOnToolRunningCoordinate_Nm;
		private set => _mAvgMomentAboutToolTipOnToolRunningCoordinate_Nm = value;
	}

	private double _mAvgMomentXyAboutObservationPoint;

	public double AvgMomentXyAboutObservationPoint
	{
		get => _mAvgMomentXyAboutObservationPoint;
		private set => _mAvgMomentXyAboutObservationPoint = value;
	}

	/// <summary>
	/// Takes the range of each axis over all returned tip positions. Example: x values from -0.01
	/// to 0.02 mm give 0.03. A null list from the luggage, or a null luggage, leaves the range
	/// unset.
	/// </summary>
	private void ComputeDeltaTipDeflection(IMachiningTool millingTool, MillingForceLuggage luggage, MillingToolPhysicsPack physicsPack, List<vec3d_t> forces)
	{
		var points = luggage?.GetTipDeflectionList(millingTool, physicsPack, forces, CuttingForceHeightFromToolTip_mm);
		if (points == null)
		{
			return;
		}
		var min = new vec3d_t(Enumerable.Range(0, 3).Select(i => points.Min(p => p.At(i))));
		var max = new vec3d_t(Enumerable.Range(0, 3).Select(i => points.Max(p => p.At(i))));
		DeltaTipDeflectionOnToolRunningCoordinate_mm = max - min;
	}

	private vec3d_t? _mDeltaTipDeflectionOnToolRunningCoordinate_mm;

	public vec3d_t? DeltaTipDeflectionOnToolRunningCoordinate_mm
	{
		get => _mDeltaTipDeflectionOnToolRunningCoordinate_mm;
		private set => _mDeltaTipDeflectionOnToolRunningCoordinate_mm = value;
	}

	/// <summary>
	/// Null until results exist; a null max force counts as zero force and so as zero deflection.
	/// </summary>
	public vec3d_t? GetMaxTipDeflectionOnToolRunningCoordinate_mm(IMachiningTool millingTool, MillingToolPhysicsPack physicsPack = null)
	{
		if (!_mMomentCompsReady)
		{
			return null;
		}
		return GetMaxTipDeflectionOnToolRunningCoordinate_mm(millingTool, physicsPack,
			MaxForceOnToolRunningCoordinate_N ?? vec3d_t.Zero, CuttingForceHeightFromToolTip_mm);
	}

	/// <summary>
	/// Multiplies the per-axis beam compliance in mm/N by the force component by component; a null
	/// tool gives null.
	/// </summary>
	public static vec3d_t? GetMaxTipDeflectionOnToolRunningCoordinate_mm(IMachiningTool millingTool, MillingToolPhysicsPack physicsPack, vec3d_t maxForceToToolOnTr_N, double cuttingForceHeightFromToolTip_mm)
	{
		if (millingTool == null)
		{
			return null;
		}
		return MillingForceUtil.GetCutterBeamCompliance_mm_per_N(millingTool, physicsPack, cuttingForceHeightFromToolTip_mm).GetMulEach(maxForceToToolOnTr_N);
	}

	/// <summary>
	/// Models the tip deflection as a Z shift combined with a tilt about the axis perpendicular to
	/// both the tool axis and the XY deflection, built with the point (0,0,H) at the exposed cutter
	/// height H. The tilt angle is the XY deflection over H; for H = 40 mm and 0.02 mm it is
	/// -0.0005 rad. A purely axial deflection makes the cross product zero, so only the Z shift
	/// remains.
	/// </summary>
	internal static mat4d_t GetDeflectionMatrix(MillingTool millingTool, vec3d_t tipDeflection)
	{
		var axis       = new vec3d_t(0, 0, millingTool.ExposedCutterHeight_mm).GetCross(tipDeflection);
		var axisLength = axis.Length;
		if (axisLength == 0)
		{
			return new mat4d_t(new vec3d_t(0, 0, tipDeflection.z));
		}
		var angle = -Math.Sqrt(MathUtil.Square(tipDeflection.X) + MathUtil.Square(tipDeflection.Y)) / millingTool.ExposedCutterHeight_mm;
		return new mat4d_t(new vec3d_t(0, 0, tipDeflection.z))
			   * new mat4d_t(new AxisAngle4d(axis / axisLength, angle), new vec3d_t(0, 0, millingTool.ExposedCutterHeight_mm));
	}

	/// <summary>
	/// Tools that are not MillingTool get the identity; the material and step arguments are not
	/// read here.
	/// </summary>
	public mat4d_t GetMaxDeflectionTransformOnToolRunningCoordinate(IMachiningTool millingTool_, WorkpieceMaterial workpieceMaterial, MachineMotionStep machineStep, MillingToolPhysicsPack physicsPack = null)
	{
		if (millingTool_ is not MillingTool millingTool)
		{
			return mat4d_t.Idt;
		}
		return GetDeflectionMatrixOrIdentity(millingTool, GetMaxTipDeflectionOnToolRunningCoordinate_mm(millingTool, physicsPack));
	}

	private static mat4d_t GetDeflectionMatrixOrIdentity(MillingTool millingTool, vec3d_t? tipDeflection)
	{
		// Null, zero or non-finite deflections, such as the NaN that an unset cutting height can
		// produce, all map to the identity.
		if (tipDeflection is not { } deflection || deflection.IsZero || !deflection.IsAllFinite)
		{
			return mat4d_t.Idt;
		}
		return GetDeflectionMatrix(millingTool, deflection);
	}

	/// <summary>
	/// Picks the bottom-edge point at the cutter radius in the direction of the transform's XY
	/// shift and returns how far the transform moves it. The physics pack diameter is used only
	/// when the pack refers to this same tool instance; for a 10 mm diameter the point lies 5 mm
	/// from the axis.
	/// </summary>
	internal static vec3d_t? GetBottomEdgeDeflection(MillingTool millingTool, mat4d_t deflectionTransform, MillingToolPhysicsPack physicsPack)
	{
		if (millingTool.Cutter is not MillingCutter cutter)
		{
			return null;
		}
		var trans = deflectionTransform.Trans;
		var diameter_mm = physicsPack != null && ReferenceEquals(physicsPack.Tool, millingTool)
							  ? physicsPack.EffectiveCuttingDiameter_mm
							  : cutter.EffectiveCuttingDiameter_mm;
		var edgePoint = new vec3d_t(trans.X, trans.Y, 0).GetNormalized() * (diameter_mm / 2);
		return edgePoint * deflectionTransform - edgePoint;
	}

	public vec3d_t? GetMaxBottomEdgeDeflectionOnToolRunningCoordinate_mm(IMachiningTool millingTool, WorkpieceMaterial workpieceMaterial, MachineMotionStep machineStep, MillingToolPhysicsPack physicsPack = null)
	{
		if (millingTool is not MillingTool tool)
		{
			return null;
		}
		var deflectionTransform = GetMaxDeflectionTransformOnToolRunningCoordinate(millingTool, workpieceMaterial, machineStep, physicsPack);
		return GetBottomEdgeDeflection(tool, deflectionTransform, physicsPack);
	}

	public static vec3d_t? GetMaxBottomEdgeDeflectionOnToolRunningCoordinate_mm(IMachiningTool millingTool, MillingToolPhysicsPack physicsPack, vec3d_t maxForceToToolOnTr_N, double cuttingForceHeightFromToolTip_mm)
	{
		if (millingTool is not MillingTool tool)
		{
			return null;
		}
		var deflectionTransform = GetDeflectionMatrixOrIdentity(tool,
			GetMaxTipDeflectionOnToolRunningCoordinate_mm(tool, physicsPack, maxForceToToolOnTr_N, cuttingForceHeightFromToolTip_mm));
		return GetBottomEdgeDeflection(tool, deflectionTransform, physicsPack);
	}

	/// <summary>
	/// Same max deflection transform, re-expressed in the workpiece geometry frame through
	/// ConjugateTransform.
	/// </summary>
	public mat4d_t GetDeflectionTransformOnWorkpieceGeomCoordinate(IMachiningTool millingTool, WorkpieceMaterial workpieceMaterial, MachineMotionStep machineStep, MillingToolPhysicsPack physicsPack = null)
	{
		var deflectionTransform = GetMaxDeflectionTransformOnToolRunningCoordinate(millingTool, workpieceMaterial, machineStep, physicsPack);
		return ToWorkpieceGeomCoordinate(machineStep, deflectionTransform);
	}

	internal mat4d_t GetTransformWithDeflection(IMachiningTool millingTool, WorkpieceMaterial workpieceMaterial, MachineMotionStep machineStep, MillingToolPhysicsPack physicsPack, in mat4d_t workpieceGeomToToolRunning)
	{
		return GetTransformWithDeflectionAndLength(millingTool, workpieceMaterial, machineStep, physicsPack, in workpieceGeomToToolRunning, out _);
	}

	/// <summary>
	/// The length is reported only when the deflection yields a non-identity transform, so it stays
	/// 0 exactly where the identity is used.
	/// </summary>
	internal mat4d_t GetTransformWithDeflectionAndLength(IMachiningTool millingTool, WorkpieceMaterial workpieceMaterial, MachineMotionStep machineStep, MillingToolPhysicsPack physicsPack, in mat4d_t workpieceGeomToToolRunning, out double deflectionLength_mm)
	{
		deflectionLength_mm = 0;
		var deflectionTransform = mat4d_t.Idt;
		if (millingTool is MillingTool tool)
		{
			var tipDeflection = GetMaxTipDeflectionOnToolRunningCoordinate_mm(tool, physicsPack);
			deflectionTransform = GetDeflectionMatrixOrIdentity(tool, tipDeflection);
			if (tipDeflection is { } deflection && !deflection.IsZero && deflection.IsAllFinite)
			{
				deflectionLength_mm = deflection.Length;
			}
		}
		return ConjugateTransform(in workpieceGeomToToolRunning, deflectionTransform);
	}

	internal static mat4d_t ToWorkpieceGeomCoordinate(MachineMotionStep machineStep, mat4d_t transform)
	{
		var workpieceGeomToToolRunning = machineStep.CdnTransformWorkpieceGeomToToolRunning;
		return ConjugateTransform(in workpieceGeomToToolRunning, transform);
	}

	/// <summary>
	/// With points multiplied on the left, as in GetBottomEdgeDeflection, this maps a geometry
	/// point into the tool running frame, applies the transform there, and maps back.
	/// </summary>
	internal static mat4d_t ConjugateTransform(in mat4d_t workpieceGeomToToolRunning, mat4d_t transform)
	{
		return workpieceGeomToToolRunning * transform * workpieceGeomToToolRunning.GetInverse();
	}

	/// <summary>
	/// Density in g/mm³ times volume in mm³; 100 mm³ at 0.0027 g/mm³ gives 0.27 g. A null material
	/// gives NaN.
	/// </summary>
	public double GetChipMass_g(WorkpieceMaterial workpieceMaterial)
	{
		if (IsNoCut)
		{
			return 0;
		}
		return ChipVolume_mm3 * (workpieceMaterial?.Density_gdmm3 ?? double.NaN);
	}

	/// <summary>
	/// Ratio of the peak absolute axial torque to the cache's torque boundary; this and the other
	/// ratio getters share the rule of 0 for no cut and NaN without results or a cache.
	/// </summary>
	public double GetMaxSpindleTorqueRatio(SpindleSpeedCache spindleSpeedCache)
	{
		if (IsNoCut)
		{
			return 0;
		}
		if (_mMomentCompsReady && spindleSpeedCache != null)
		{
			return MaxAxialTorqueOnToolRunningCoordinateZero_Nm / spindleSpeedCache.MinInsistentRatioSpindleTorqueBoundary_Nm;
		}
		return double.NaN;
	}

	/// <summary>
	/// Compares peak torque and absolute power against both the min and inf limits at the given
	/// spindle speed; a zero limit makes that ratio infinite.
	/// </summary>
	internal void GetSpindleRatios(SpindleSpeedCache spindleSpeedCache, double spindleSpeed,
		out double minTorqueRatio, out double minPowerRatio, out double infTorqueRatio, out double infPowerRatio)
	{
		if (IsNoCut)
		{
			minTorqueRatio = minPowerRatio = infTorqueRatio = infPowerRatio = 0;
			return;
		}
		if (!_mMomentCompsReady || spindleSpeedCache == null)
		{
			minTorqueRatio = minPowerRatio = infTorqueRatio = infPowerRatio = double.NaN;
			return;
		}
		var limits = spindleSpeedCache.GetLimits(spindleSpeed);
		minTorqueRatio = MaxAxialTorqueOnToolRunningCoordinateZero_Nm / limits.GetMinTorqueNm();
		minPowerRatio  = GetAbsAxialPower_W() / limits.GetMinPowerW();
		infTorqueRatio = MaxAxialTorqueOnToolRunningCoordinateZero_Nm / limits.GetInfTorqueNm();
		infPowerRatio  = GetAbsAxialPower_W() / limits.GetInfPowerW();
	}

	public double GetContinueSpindleTorqueRatio(SpindleSpeedCache spindleSpeedCache)
	{
		if (IsNoCut)
		{
			return 0;
		}
		if (_mMomentCompsReady && spindleSpeedCache != null)
		{
			return MaxAxialTorqueOnToolRunningCoordinateZero_Nm / spindleSpeedCache.InfInsistentRatioSpindleTorqueBoundary_Nm;
		}
		return double.NaN;
	}

	public double GetMaxSpindlePowerRatio(SpindleSpeedCache spindleSpeedCache)
	{
		if (IsNoCut)
		{
			return 0;
		}
		if (_mMomentCompsReady && spindleSpeedCache != null)
		{
			return GetAbsAxialPower_W() / spindleSpeedCache.MinInsistentRatioSpindlePowerBoundary_W;
		}
		return double.NaN;
	}

	[Obsolete("Use GetMaxSpindlePowerRatio(SpindleSpeedCache): the ratio does not read the energy efficiency.")]
	public double GetMaxSpindlePowerRatio(SpindleCapability spindleCapability, SpindleSpeedCache spindleSpeedCache) =>
		GetMaxSpindlePowerRatio(spindleSpeedCache);

	public double GetContinueSpindlePowerRatio(SpindleSpeedCache spindleSpeedCache)
	{
		if (IsNoCut)
		{
			return 0;
		}
		if (_mMomentCompsReady && spindleSpeedCache != null)
		{
			return GetAbsAxialPower_W() / spindleSpeedCache.InfInsistentRatioSpindlePowerBoundary_W;
		}
		return double.NaN;
	}

	[Obsolete("Use GetContinueSpindlePowerRatio(SpindleSpeedCache): the ratio does not read the energy efficiency.")]
	public double GetContinueSpindlePowerRatio(SpindleCapability spindleCapability, SpindleSpeedCache spindleSpeedCache) =>
		GetContinueSpindlePowerRatio(spindleSpeedCache);

	/// <summary>
	/// Null means not yet computed; SetNoCut stores negative infinity.
	/// </summary>
	private double? _mReliefFaceCollidingSpeed_mmds;

	/// <summary>
	/// 刀具后刀面碰撞切削面时的速度
	/// 尚未计算时为空
	/// </summary>
	public double? ReliefFaceCollidingSpeed_mmds
	{
		get => _mReliefFaceCollidingSpeed_mmds;
		internal set => _mReliefFaceCollidingSpeed_mmds = value;
	}

	/// <summary>
	/// 碰撞速度为正时为真
	/// 尚未计算碰撞结果时为空
	/// </summary>
	public bool? IsReliefFaceCollided
	{
		get
		{
			var speed = ReliefFaceCollidingSpeed_mmds;
			// Only strictly positive speeds count as a collision, so 0 and negative infinity both
			// give false.
			return !speed.HasValue ? null : speed.Value.SelfInvoke(s => s > 0);
		}
	}

	#endregion

	#region 写出相关

	/// <summary>
	/// 当前格式版本。
	/// </summary>
	internal const byte CurrentFormatCode = 4;

	/// <summary>
	/// 有切削时写入的格式码。
	/// </summary>
	internal const byte CutFormatCode = 2;

	/// <summary>
	/// 对象为空时写入的格式码。
	/// </summary>
	internal const byte NullFormatCode = 0;

	/// <summary>
	/// 无切削时写入的格式码。
	/// </summary>
	internal const byte NoCutFormatCode = 1;

	/// <summary>
	/// 可读取的最低格式版本。
	/// </summary>
	internal const byte MinFormatCode = 2;

	/// <summary>
	/// Null wins over the cut state, so the three codes cover every case.
	/// </summary>
	internal static byte GetFormatCode(MillingForceBrief brief)
	{
		if (brief == null)
		{
			return NullFormatCode;
		}
		return brief.IsNoCut ? NoCutFormatCode : CutFormatCode;
	}


	/// <summary>
	/// A null brief writes only the marker and the null code, with no rotation count; ReadBin
	/// returns null for it.
	/// </summary>
	public static void WriteBin(BinaryWriter writer, MillingForceBrief brief)
	{
		if (brief is null)
		{
			writer.Write(CurrentFormatCode);
			writer.Write(GetFormatCode(brief));
		}
		else
		{
			brief.WriteBin(writer);
		}
	}


	/// <summary>
	/// Write structured binary snapshot.
	/// </summary>
	public void WriteBin(BinaryWriter writer)
	{
		writer.Write(CurrentFormatCode);
		var version = GetFormatCode(this);
		writer.Write(version);
		writer.Write(RotationDivisionNum);
		if (version == NoCutFormatCode)
		{
			return;
		}

		writer.Write(AvgContactEdgeLengthPerFlute_mm);
		writer.Write(AvgRadialForcePerFluteToTool_N);
		writer.Write(RakeFaceCycleAvgContactArea_mm2);
		writer.Write(ChipVolume_mm3);
		writer.Write(UncutChipThickness_mm);
		writer.Write(ChipThickness_mm);
		writer.Write(FrictionPower_W);
		writer.Write(FrictionCoefficient);
		writer.Write(CuttingForceHeightFromToolTip_mm);
		writer.Write(GetPrimaryEngagement());
		writer.Write(GetSecondaryEngagement());
		writer.Write(GetTertiaryEngagement());
		_vWriteNullableDouble(writer, ReliefFaceCollidingSpeed_mmds);
		writer.Write(_mMomentCompsReady);
		writer.Write(MaxAxialTorqueOnToolRunningCoordinateZero_Nm);
		writer.Write(_mSpindlePower);
		writer.Write(MaxMomentAboutToolTip_Nm);
		writer.Write(MaxMomentAboutSensor_Nm);
		writer.Write(StressRatio);
		writer.Write(StressCriticalHeight_mm);
		writer.Write((byte)StressCriticalZone);
		writer.Write(StressOnsetHeight_mm);
		writer.Write((byte)StressOnsetZone);
		writer.Write(AvgMomentAboutToolTip_Nm);
		writer.Write(AvgMomentAboutSensor_Nm);
		writer.Write(AvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm);
		writer.Write(AvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm);
		writer.Write(AvgAbsTorqueOnSpindleRotationCoordinate_Nm);
		writer.Write(AvgMomentXyAboutObservationPoint);
		_vWriteNullableVec3d(writer, AvgForceToToolOnToolRunningCoordinate_N);
		_vWriteNullableVec3d(writer, MaxForceOnToolRunningCoordinate_N);
		_vWriteNullableVec3d(writer, AvgAbsMomentAboutSensorVec3d_Nm);
		_vWriteNullableVec3d(writer, AvgMomentAboutToolTipOnToolRunningCoordinate_Nm);
		_vWriteNullableVec3d(writer, DeltaTipDeflectionOnToolRunningCoordinate_mm);
	}

	/// <summary>
	/// Returns null for the null code; every other code goes through the full reading constructor.
	/// </summary>
	public static MillingForceBrief ReadBin(BinaryReader reader)
	{
		var marker=_vReadCtrlMarker(reader);
		var version=reader.ReadByte();
		return version == NullFormatCode ? (MillingForceBrief?)null : new MillingForceBrief(reader, (marker, version));
	}

	/// <summary>
	/// Unlike ReadBin, this constructor cannot produce null, so a null record throws
	/// InvalidDataException.
	/// </summary>
	public MillingForceBrief(BinaryReader reader) : this(reader, _vReadHeaderCore(reader))
	{
	}

	private static (byte, byte) _vReadHeaderCore(BinaryReader reader)
	{
		var marker=_vReadCtrlMarker(reader);
		var version=reader.ReadByte();
		if (version == NullFormatCode)
		{
			throw new InvalidDataException(StringTable.La());
		}
		return (marker, version);
	}

	private static byte _vReadCtrlMarker(BinaryReader reader)
	{
		var marker=reader.ReadByte();
		// Markers outside 2 to 4 are rejected before any field is read.
		if (marker < 2 || marker > 4)
		{
			throw new InvalidDataException($"{StringTable.CachedText111()}{StringTable.LB()}{StringTable.CachedText113()}{marker}{StringTable.CachedText114()}{(byte)2}{StringTable.CachedText115()}{(byte)4}");
		}
		return marker;
	}

	/// <summary>
	/// 完整对象读取构造。先固化版本标记，再完整读取剩余字段。
	/// </summary>
	/// <param name="reader">二进制读取器。</param>
	/// <param name="header">标记字节与版本号。</param>
	private MillingForceBrief(BinaryReader reader, (byte marker, byte version) header)
	{
		var version = header.version;
		if (version != NoCutFormatCode && version != CutFormatCode)
		{
			throw new InvalidDataException($"{StringTable.Lb()}{version}");
		}

		RotationDivisionNum = reader.ReadInt32();
		if (version == NoCutFormatCode)
		{
			SetNoCut();
			return;
		}
		AvgContactEdgeLengthPerFlute_mm     = reader.ReadDouble();
		AvgRadialForcePerFluteToTool_N      = reader.ReadDouble();
		RakeFaceCycleAvgContactArea_mm2     = reader.ReadDouble();
		ChipVolume_mm3                      = reader.ReadDouble();
		UncutChipThickness_mm               = reader.ReadDouble();
		ChipThickness_mm                    = reader.ReadDouble();
		FrictionPower_W                     = reader.ReadDouble();
		FrictionCoefficient                 = reader.ReadDouble();
		CuttingForceHeightFromToolTip_mm    = reader.ReadDouble();
		SetPrimaryEngagement(reader.ReadDouble());
		if (header.marker >= 4)
		{
			SetSecondaryEngagement(reader.ReadDouble());
		}
		SetTertiaryEngagement(reader.ReadDouble());
		ReliefFaceCollidingSpeed_mmds       = _vReadNullableDouble(reader);
		_mMomentCompsReady                  = reader.ReadBoolean();
		MaxAxialTorqueOnToolRunningCoordinateZero_Nm = reader.ReadDouble();
		_mSpindlePower                               = reader.ReadDouble();
		MaxMomentAboutToolTip_Nm            = reader.ReadDouble();
		MaxMomentAboutSensor_Nm             = reader.ReadDouble();
		StressRatio                         = reader.ReadDouble();
		if (header.marker >= 3)
		{
			StressCriticalHeight_mm        = reader.ReadDouble();
			StressCriticalZone             = (CutterBeamZone)reader.ReadByte();
			StressOnsetHeight_mm           = reader.ReadDouble();
			StressOnsetZone                = (CutterBeamZone)reader.ReadByte();
		}
		AvgMomentAboutToolTip_Nm            = reader.ReadDouble();
		AvgMomentAboutSensor_Nm             = reader.ReadDouble();
		AvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm = reader.ReadDouble();
		AvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm = reader.ReadDouble();
		AvgAbsTorqueOnSpindleRotationCoordinate_Nm      = reader.ReadDouble();
		AvgMomentXyAboutObservationPoint    = reader.ReadDouble();
		AvgForceToToolOnToolRunningCoordinate_N   = _vReadNullableVec3d(reader);
		MaxForceOnToolRunningCoordinate_N   = _vReadNullableVec3d(reader);
		AvgAbsMomentAboutSensorVec3d_Nm     = _vReadNullableVec3d(reader);
		AvgMomentAboutToolTipOnToolRunningCoordinate_Nm = _vReadNullableVec3d(reader);
		DeltaTipDeflectionOnToolRunningCoordinate_mm = _vReadNullableVec3d(reader);
	}

	/// <summary>
	/// The flag and a placeholder value are both written every time, so the record length does not
	/// depend on null fields.
	/// </summary>
	private static void _vWriteNullableDouble(BinaryWriter writer, double? value)
	{
		writer.Write(value.HasValue);
		writer.Write(value ?? 0);
	}

	private static void _vWriteNullableVec3d(BinaryWriter writer, vec3d_t? value)
	{
		writer.Write(value.HasValue);
		(value ?? vec3d_t.Zero).WriteBin(writer);
	}

	/// <summary>
	/// Both bytes are always consumed, matching the fixed-length writer, and the placeholder is
	/// dropped when the flag is false.
	/// </summary>
	private static double? _vReadNullableDouble(BinaryReader reader)
	{
		var hasValue = reader.ReadBoolean();
		var value    = reader.ReadDouble();
		return hasValue ? value : null;
	}

	private static vec3d_t? _vReadNullableVec3d(BinaryReader reader)
	{
		var hasValue = reader.ReadBoolean();
		var value    = new vec3d_t(reader);
		return hasValue ? value : null;
	}

	/// <summary>
	/// Compares every stored field with bit-level equality, the field set that WriteBin stores. NaN
	/// equals NaN with the same bits, while 0.0 and -0.0 differ.
	/// </summary>
	internal bool IsEqualTo(MillingForceBrief? other)
	{
		if (other == null) return false;
		if (ReferenceEquals(this, other)) return true;

		return IsNoCut == other.IsNoCut
			&& RotationDivisionNum == other.RotationDivisionNum
			&& _vBits(AvgContactEdgeLengthPerFlute_mm) == _vBits(other.AvgContactEdgeLengthPerFlute_mm)
			&& _vBits(AvgRadialForcePerFluteToTool_N) == _vBits(other.AvgRadialForcePerFluteToTool_N)
			&& _vBits(RakeFaceCycleAvgContactArea_mm2) == _vBits(other.RakeFaceCycleAvgContactArea_mm2)
			&& _vBits(ChipVolume_mm3) == _vBits(other.ChipVolume_mm3)
			&& _vBits(UncutChipThickness_mm) == _vBits(other.UncutChipThickness_mm)
			&& _vBits(ChipThickness_mm) == _vBits(other.ChipThickness_mm)
			&& _vBits(FrictionPower_W) == _vBits(other.FrictionPower_W)
			&& _vBits(FrictionCoefficient) == _vBits(other.FrictionCoefficient)
			&& _vBits(CuttingForceHeightFromToolTip_mm) == _vBits(other.CuttingForceHeightFromToolTip_mm)
			&& _vBits(GetPrimaryEngagement()) == _vBits(other.GetPrimaryEngagement())
			&& _vBits(GetSecondaryEngagement()) == _vBits(other.GetSecondaryEngagement())
			&& _vBits(GetTertiaryEngagement()) == _vBits(other.GetTertiaryEngagement())
			&& _bNullableDoubleEquals(ReliefFaceCollidingSpeed_mmds, other.ReliefFaceCollidingSpeed_mmds)
			&& _mMomentCompsReady == other._mMomentCompsReady
			&& _vBits(MaxAxialTorqueOnToolRunningCoordinateZero_Nm) == _vBits(other.MaxAxialTorqueOnToolRunningCoordinateZero_Nm)
			&& _vBits(_mSpindlePower) == _vBits(other._mSpindlePower)
			&& _vBits(MaxMomentAboutToolTip_Nm) == _vBits(other.MaxMomentAboutToolTip_Nm)
			&& _vBits(MaxMomentAboutSensor_Nm) == _vBits(other.MaxMomentAboutSensor_Nm)
			&& _vBits(StressRatio) == _vBits(other.StressRatio)
			&& _vBits(StressCriticalHeight_mm) == _vBits(other.StressCriticalHeight_mm)
			&& StressCriticalZone == other.StressCriticalZone
			&& _vBits(StressOnsetHeight_mm) == _vBits(other.StressOnsetHeight_mm)
			&& StressOnsetZone == other.StressOnsetZone
			&& _vBits(AvgMomentAboutToolTip_Nm) == _vBits(other.AvgMomentAboutToolTip_Nm)
			&& _vBits(AvgMomentAboutSensor_Nm) == _vBits(other.AvgMomentAboutSensor_Nm)
			&& _vBits(AvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm) == _vBits(other.AvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm)
			&& _vBits(AvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm) == _vBits(other.AvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm)
			&& _vBits(AvgAbsTorqueOnSpindleRotationCoordinate_Nm) == _vBits(other.AvgAbsTorqueOnSpindleRotationCoordinate_Nm)
			&& _vBits(AvgMomentXyAboutObservationPoint) == _vBits(other.AvgMomentXyAboutObservationPoint)
			&& _vNullableVec3dEquals(AvgForceToToolOnToolRunningCoordinate_N, other.AvgForceToToolOnToolRunningCoordinate_N)
			&& _vNullableVec3dEquals(MaxForceOnToolRunningCoordinate_N, other.MaxForceOnToolRunningCoordinate_N)
			&& _vNullableVec3dEquals(AvgAbsMomentAboutSensorVec3d_Nm, other.AvgAbsMomentAboutSensorVec3d_Nm)
			&& _vNullableVec3dEquals(AvgMomentAboutToolTipOnToolRunningCoordinate_Nm, other.AvgMomentAboutToolTipOnToolRunningCoordinate_Nm)
			&& _vNullableVec3dEquals(DeltaTipDeflectionOnToolRunningCoordinate_mm, other.DeltaTipDeflectionOnToolRunningCoordinate_mm);
	}

	/// <summary>
	/// Raw IEEE 754 bits, so the comparison is exact rather than numeric.
	/// </summary>
	private static long _vBits(double value) => BitConverter.DoubleToInt64Bits(value);

	private static bool _bNullableDoubleEquals(double? left, double? right)
	{
		return left.HasValue ? right.HasValue && _vBits(left.Value) == _vBits(right.Value)
							 : !right.HasValue;
	}

	/// <summary>
	/// Two nulls are equal; a null and a value never are; two values compare each component by its
	/// bits.
	/// </summary>
	private static bool _vNullableVec3dEquals(vec3d_t? left, vec3d_t? right)
	{
		return left.HasValue
				   ? right.HasValue
					 && _vBits(left.Value.x) == _vBits(right.Value.x)
					 && _vBits(left.Value.y) == _vBits(right.Value.y)
					 && _vBits(left.Value.z) == _vBits(right.Value.z)
				   : !right.HasValue;
	}

	#endregion
}
