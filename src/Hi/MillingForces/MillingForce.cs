/*
 * Holds one step's milling-force samples over a spindle revolution (shear force, plough force and
 * moment about the tool tip, one vector per angular sample), plus spindle speed, direction,
 * feedrate, flute count and two placement transforms, and derives summary quantities from them.
 * The binary constructor and WriteBin are a matched pair that fix the stream order, and only the
 * raw samples and scalars are written, so every statistic is recomputed after loading.
 * DynamicBuildExtension fills the force and torque statistics once, on the first getter that needs
 * them, while the spindle-frame moment results cache themselves on first use. Derived values leave
 * through GetQuantityByKey, the CSV and brief dictionaries, and time-series CSV text.
 */
using Hi.Common;
using Hi.Common.CsvUtils;
using Hi.Geom;
using DrameLio;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using static App.Localization.StringTable;
namespace Hi.MillingForces;

/// <summary>
/// Implements the getter interfaces straight from its stored values; GetMillingForce returns this
/// same instance.
/// </summary>
public class MillingForce : IGetFeedrate, IGetSpindleSpeed, IGetMillingForce, IGetQuantityByKey, IGetCsvDictionary, IWriteBin
{
	#region Static

	/// <summary>
	/// A division count of 36 gives one sample every 10 degrees.
	/// </summary>
	public const int DefaultRotationDivisionNum = 36;

	/// <summary>
	/// Also used as the degrees in a full turn by DAngle_deg; as a division count it gives one
	/// sample per degree.
	/// </summary>
	public const int NarrowArcRotationDivisionNum = 360;

	#endregion

	/// <summary>
	/// Sample count per revolution; it sets the length of all three sample lists and is read from
	/// the stream before them so the constructor knows how many vectors to read.
	/// </summary>
	private readonly int rotationDivisionNum;
	/// <summary>
	/// Angular speed in rad/s; multiplied with the mean Z moment to give the axial power.
	/// </summary>
	private readonly double spindleSpeed_radds;
	/// <summary>
	/// Chooses the sign of the axial power and the reported SpindleDirection.
	/// </summary>
	private readonly bool isCw;
	private readonly double feedrate_mmds;
	private readonly int fluteNum;

	/// <summary>
	/// Set at the start of DynamicBuildExtension so the statistics below are computed at most once
	/// per instance; none of them is serialized.
	/// </summary>
	private bool isExtensionBuilt;
	private vec3d_t maxForceToToolOnToolRunningCoordinate;
	private vec3d_t avgForceToToolOnToolRunningCoordinate;
	private double maxAbsForce;
	private double absAvgForce;
	/// <summary>
	/// Holds the largest squared two-step force change during the loop and is turned into newtons
	/// per degree at its end.
	/// </summary>
	private double maxAbsForceSlope_NdDeg;
	/// <summary>
	/// Stays -1 until the extension is built, and afterwards too if no sample has a nonzero force,
	/// because the peak search starts from zero with a strict comparison.
	/// </summary>
	private int indexAtMaxCuttingForce = -1;
	private double avgAxialTorque_Nm;
	private double maxAxialTorqueToToolByToolTip_Nm;
	private double axialPowerTakenByWorkpiece_W;
	/// <summary>
	/// Caches for the spindle-frame moments and their averages; null means not yet computed.
	/// </summary>
	private List<vec3d_t> momentsAboutSpindle_Nm;
	private vec3d_t? avgAbsMomentsAboutSpindle_Nm;
	private double? avgBendingMomentsAboutSpindle_Nm;

	/// <summary>
	/// Entity Framework data annotations mark this as the key whose value is assigned by the code
	/// rather than generated by the database.
	/// </summary>
	[Key]
	[System.ComponentModel.DataAnnotations.Schema.DatabaseGenerated(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None)]
	public int StepIndex { get; set; }

	public int RotationDivisionNum => rotationDivisionNum;

	/// <summary>
	/// Angle between consecutive samples in radians, e.g. 2π/36 ≈ 0.1745 for 36 divisions;
	/// DAngle_rad gives the same value.
	/// </summary>
	public double RotationAngleInterval => 2 * Math.PI / RotationDivisionNum;


	/// <summary>
	/// Both operands are int, so the quotient is truncated before becoming a double: 360/36 gives
	/// 10 and 360/360 gives 1.
	/// </summary>
	public double DAngle_deg => NarrowArcRotationDivisionNum / RotationDivisionNum;

	public double DAngle_rad => 2 * Math.PI / RotationDivisionNum;

	public double SpindleSpeed_radds => spindleSpeed_radds;

	public double SpindleSpeed_rpm => this.GetSpindleSpeed_rpm();

	public bool IsCw => isCw;

	public double Feedrate_mmds => feedrate_mmds;

	/// <summary>
	/// Seconds per revolution from the rpm value, e.g. 6000 rpm gives 0.01 s.
	/// </summary>
	public double CyclePeriod_s => 60d / SpindleSpeed_rpm;

	/// <summary>
	/// One flute's share of a revolution, e.g. 0.01 s with 4 flutes gives 0.0025 s.
	/// </summary>
	public double ToothArcDuration_s => CyclePeriod_s / FluteNum;
	
	/// <summary> 切削刃在刃具坐标系上的受力 </summary>
	public List<vec3d_t> PloughForcesOnTr { get; private set; }
	/// <summary> 切削刃在刃具坐标系上的受力 </summary>
	public List<vec3d_t> ShearForcesOnTr { get; private set; }
	/// <summary> 切削刃以刀尖为基点的力矩 </summary>
	public List<vec3d_t> MomentsToToolAboutToolTipOnToolRunningZero_Nm { get; private set; }

	/// <summary> 自刀尖到观测点在刃具坐标系上的位置矢量 </summary>
	public vec3d_t ObservationPositionFromToolTip => TransformFromWorkpieceGeomToObservationPoint.Trans - CdnTransformFromToolRunningZeroToWorkpieceGeom.Trans;

	/// <summary> 从工件几何坐标系到观测刀尖坐标系的变换 </summary>
	public mat4d_t TransformFromWorkpieceGeomToObservationPoint { get; }

	/// <summary> 自刃具原点坐系到工件几何坐标系的变换 </summary>
	public mat4d_t CdnTransformFromToolRunningZeroToWorkpieceGeom { get; }

	public int FluteNum => fluteNum;

	/// <summary> 每齿平均切削刃长度 </summary>
	public double AvgContactEdgeLengthPerFlute_mm { get; private set; }

	/// <summary> 接触平面的平均面积 </summary>
	public double AvgIntersectedContactArea_mm2 { get; private set; }

	public double ChipVolume_mm3 { get; private set; }

	/// <summary>
	/// Not stored: reading it runs DynamicBuildExtension through AxialPowerTakenByWorkpiece_W and
	/// subtracts the stored friction power.
	/// </summary>
	public double PowerWithoutFriction_W => AxialPowerTakenByWorkpiece_W - FrictionPower_W;
	public double FrictionPower_W { get; private set; }
	public double KinematicPowerDivDensity_Wmm3dg { get; private set; }

	/// <summary>
	/// Reads in exactly the order WriteBin writes; each of the three lists takes
	/// RotationDivisionNum vectors, so a count that does not match the written lists shifts every
	/// later field.
	/// </summary>
	public MillingForce(BinaryReader reader)
	{
		// Read Part 1
		StepIndex = reader.ReadInt32();
		rotationDivisionNum = reader.ReadInt32();

		// Read Part 2
		ShearForcesOnTr = Enumerable.Range(0, RotationDivisionNum)
						   .Select(i => new vec3d_t(reader))
						   .ToList();

		PloughForcesOnTr = Enumerable.Range(0, RotationDivisionNum)
						   .Select(i => new vec3d_t(reader))
						   .ToList();

		MomentsToToolAboutToolTipOnToolRunningZero_Nm = Enumerable.Range(0, RotationDivisionNum)
						   .Select(i => new vec3d_t(reader))
						   .ToList();

		// Scalars follow the sample lists; the cached statistics are not in the stream and are
		// rebuilt on demand.
		spindleSpeed_radds = reader.ReadDouble();
		isCw = reader.ReadBoolean();
		feedrate_mmds = reader.ReadDouble();
		TransformFromWorkpieceGeomToObservationPoint = new mat4d_t(reader);
		CdnTransformFromToolRunningZeroToWorkpieceGeom = new mat4d_t(reader);
		fluteNum = reader.ReadInt32();
		AvgContactEdgeLengthPerFlute_mm = reader.ReadDouble();
		AvgIntersectedContactArea_mm2 = reader.ReadDouble();
		ChipVolume_mm3 = reader.ReadDouble();
		FrictionPower_W = reader.ReadDouble();
		KinematicPowerDivDensity_Wmm3dg = reader.ReadDouble();
	}

	/// <summary>
	/// Writes whole lists with ForEach, so a later read lines up only if each list holds exactly
	/// RotationDivisionNum vectors, the count written just before them.
	/// </summary>
	public void WriteBin(BinaryWriter writer)
	{
		// Write Part 1
		writer.Write(StepIndex);
		writer.Write(RotationDivisionNum);

		// Write Part 2
		ShearForcesOnTr.ForEach(v => v.WriteBin(writer));
		PloughForcesOnTr.ForEach(v => v.WriteBin(writer));
		MomentsToToolAboutToolTipOnToolRunningZero_Nm.ForEach(v => v.WriteBin(writer));

		writer.Write(SpindleSpeed_radds);
		writer.Write(IsCw);
		writer.Write(Feedrate_mmds);
		TransformFromWorkpieceGeomToObservationPoint.WriteBin(writer);
		CdnTransformFromToolRunningZeroToWorkpieceGeom.WriteBin(writer);
		writer.Write(FluteNum);
		writer.Write(AvgContactEdgeLengthPerFlute_mm);
		writer.Write(AvgIntersectedContactArea_mm2);
		writer.Write(ChipVolume_mm3);
		writer.Write(FrictionPower_W);
		writer.Write(KinematicPowerDivDensity_Wmm3dg);
	}

	/// <summary> 包括推挤力在内的切削力，轨迹坐标系 </summary>
	public List<vec3d_t> CuttingForcesToToolOnToolRunningCoordinate
	{
		// Builds a new list on each read by adding plough and shear force at each sample index, so
		// callers that need it repeatedly keep a local copy, as DynamicBuildExtension does.
		get
		{
			var listOut = new List<vec3d_t>(RotationDivisionNum);
			for (int i = 0; i < RotationDivisionNum; i++)
				listOut.Add(PloughForcesOnTr[i] + ShearForcesOnTr[i]);
			return listOut;
		}
	}

	/// <summary> 包括推挤力在内的切削力，工件坐标系 </summary>
	public List<vec3d_t> CuttingForcesToToolOnWorkpieceCoodinate => new List<vec3d_t>(CuttingForcesToToolOnToolRunningCoordinate.Select(d => d.GetMulWithoutTrans(CdnTransformFromToolRunningZeroToWorkpieceGeom)));

	/// <summary> 工件在工件坐标系上的受力</summary>
	public List<vec3d_t> CuttingForcesToWorkpieceOnWorkpieceCoordinate => new List<vec3d_t>(CuttingForcesToToolOnToolRunningCoordinate.Select(d => -d.GetMulWithoutTrans(CdnTransformFromToolRunningZeroToWorkpieceGeom)));

	/// <summary>
	/// In one pass over the samples it finds the mean and peak cutting force, the peak's index, the
	/// peak tip-moment magnitude, the mean Z moment and the steepest force change, then derives
	/// axial power from the mean Z moment.
	/// </summary>
	public void DynamicBuildExtension()
	{
		// The flag is set before the work, so every later call returns at once with the stored
		// values.
		if (isExtensionBuilt) return;
		isExtensionBuilt = true;
		// The slope maximum is not reset here and starts from its zero default, which holds
		// because the flag allows only one run.
		maxForceToToolOnToolRunningCoordinate = vec3d_t.Zero;
		avgForceToToolOnToolRunningCoordinate = vec3d_t.Zero;
		var forcesToToolOnToolCoodinate = CuttingForcesToToolOnToolRunningCoordinate;
		var momentsToToolTipOnToolCoordinate = MomentsToToolAboutToolTipOnToolRunningZero_Nm;
		maxAxialTorqueToToolByToolTip_Nm = 0;
		double maxSquareForce = 0;
		avgAxialTorque_Nm = 0;
		for (int i = 0; i < RotationDivisionNum; i++)
		{
			vec3d_t vec = forcesToToolOnToolCoodinate[i];
			var square = vec.LengthSquare;
			avgForceToToolOnToolRunningCoordinate += vec;
			// Strict comparison keeps the first sample when two have equal force.
			if (maxSquareForce < square)
			{
				indexAtMaxCuttingForce = i;
				maxSquareForce = square;
				maxForceToToolOnToolRunningCoordinate = vec;
			}

			// Squared length of the whole tip-moment vector, not only its Z part; one square root
			// is taken after the loop.
			var moment_Nm = momentsToToolTipOnToolCoordinate[i].LengthSquare;

			if (maxAxialTorqueToToolByToolTip_Nm < moment_Nm)
				maxAxialTorqueToToolByToolTip_Nm = moment_Nm;

			// Only the Z component, the moment about the tool axis, feeds the average torque and
			// the power.
			avgAxialTorque_Nm += momentsToToolTipOnToolCoordinate[i].Z;

			// Index two samples back, wrapping around the revolution: with 36 samples, i = 0 gives
			// 34 and i = 1 gives 35.
			var iMd = i - 2 < 0 ? (i - 2 + RotationDivisionNum) % RotationDivisionNum : i - 2;
			// Squared length of the force change across those two samples, compared against the
			// running maximum.
			var square_step2 = (vec - forcesToToolOnToolCoodinate[iMd]).LengthSquare;
			if (maxAbsForceSlope_NdDeg < square_step2)
				maxAbsForceSlope_NdDeg = square_step2;
		}
		// Dividing the sums by the sample count gives means over one revolution.
		avgForceToToolOnToolRunningCoordinate /= RotationDivisionNum;
		avgAxialTorque_Nm /= RotationDivisionNum;
		maxAxialTorqueToToolByToolTip_Nm = Math.Sqrt(maxAxialTorqueToToolByToolTip_Nm);
		maxAbsForce = Math.Sqrt(maxSquareForce);
		// Magnitude of the mean vector, not the mean of the magnitudes.
		absAvgForce = avgForceToToolOnToolRunningCoordinate.Length;
		// The sign flips with direction: a mean Z moment of -2 N·m at 100 rad/s gives 200 W
		// counterclockwise and -200 W clockwise.
		axialPowerTakenByWorkpiece_W = (-avgAxialTorque_Nm * SpindleSpeed_radds) * (IsCw ? -1 : 1);
		// Two steps span 720/N degrees, so the change is divided by that: with 36 samples a 100 N
		// change over 20 degrees gives 100·36/720 = 5 N per degree.
		maxAbsForceSlope_NdDeg = Math.Sqrt(maxAbsForceSlope_NdDeg) * RotationDivisionNum / 720d;
	}

	/// <summary> 最大切削力 </summary>
	public vec3d_t MaxForceToToolOnToolRunningCoordinate
	{
		// Each statistics getter builds the extension first, so it can be read at any time after
		// construction.
		get
		{
			DynamicBuildExtension();
			return maxForceToToolOnToolRunningCoordinate;
		}
	}

	/// <summary> 平均切削力 </summary>
	public vec3d_t AvgForceToToolOnToolRunningCoordinate
	{
		get
		{
			DynamicBuildExtension();
			return avgForceToToolOnToolRunningCoordinate;
		}
	}

	/// <summary> 平均切削力，工件坐标系下 </summary>
	public vec3d_t AvgForceToWorkpieceOnWorkpieceCoordinate => -AvgForceToToolOnToolRunningCoordinate.GetMulWithoutTrans(CdnTransformFromToolRunningZeroToWorkpieceGeom);

	/// <summary> 最大绝对值切削力 </summary>
	public double MaxAbsForce
	{
		get
		{
			DynamicBuildExtension();
			return maxAbsForce;
		}
	}

	/// <summary> 平均绝对值切削力 </summary>
	public double AbsAvgForce
	{
		get
		{
			DynamicBuildExtension();
			return absAvgForce;
		}
	}

	/// <summary> 切削力（合力）变化最大斜率 </summary>
	public double MaxAbsForceSlope_NdDeg
	{
		get
		{
			DynamicBuildExtension();
			return maxAbsForceSlope_NdDeg;
		}
	}

	/// <summary> 产生最大合力的时间点序号 </summary>
	public int IndexAtMaxCuttingForce
	{
		get
		{
			DynamicBuildExtension();
			return indexAtMaxCuttingForce;
		}
	}

	/// <summary> 平均轴向力矩 </summary>
	public double AvgAxialTorque_Nm
	{
		get
		{
			DynamicBuildExtension();
			return avgAxialTorque_Nm;
		}
	}

	/// <summary> 刀具上产生的最大力矩，以刀尖为基点 </summary>
	public double MaxAxialTorqueToToolByToolTip_Nm
	{
		get
		{
			DynamicBuildExtension();
			return maxAxialTorqueToToolByToolTip_Nm;
		}
	}

	/// <summary> 工件所受轴向功率 </summary>
	public double AxialPowerTakenByWorkpiece_W
	{
		get
		{
			DynamicBuildExtension();
			return axialPowerTakenByWorkpiece_W;
		}
	}

	/// <summary>
	/// Magnitude regardless of spindle direction.
	/// </summary>
	public double AbsAxialPower_W => Math.Abs(AxialPowerTakenByWorkpiece_W);

	/// <summary>
	/// Puts the observation point on the tool axis at the given height above the tip.
	/// </summary>
	public List<vec3d_t> GetMomentsAboutObservationPointOnToolRunningCoordinate_Nm(double observationHeightFromToolTip)
	{
		return GetMomentsAboutObservationPointOnToolRunningZero_Nm(new vec3d_t(0, 0, observationHeightFromToolTip));
	}

	/// <summary>
	/// Moves each tip moment to the observation point as M_p = M_tip - r × F, with r pointing from
	/// tip to point; the 0.001 factor turns N·mm into N·m when r is in millimetres.
	/// </summary>
	public List<vec3d_t> GetMomentsAboutObservationPointOnToolRunningZero_Nm(vec3d_t observationPosFromToolTip)
	{
		var momentsAbouObservationPoint_Nm = new List<vec3d_t>(RotationDivisionNum);
		var cuttingForcesToToolOnToolRunningCoordinate = CuttingForcesToToolOnToolRunningCoordinate;
		var momentsToToolAboutToolTipOnToolRunningZero = MomentsToToolAboutToolTipOnToolRunningZero_Nm;
		for (int i = 0; i < RotationDivisionNum; i++)
		{
			// Example: r = (0,0,100) and F = (50,0,0) give r × F = (0,5000,0), so (0,-5,0) N·m is
			// added.
			var momentsToToolAboutObservationPointOnToolRunningZero_Nm = -observationPosFromToolTip.GetCross(cuttingForcesToToolOnToolRunningCoordinate[i]) * 0.001;
			vec3d_t vec = momentsToToolAboutToolTipOnToolRunningZero[i] + momentsToToolAboutObservationPointOnToolRunningZero_Nm;
			momentsAbouObservationPoint_Nm.Add(vec);
		}
		return momentsAbouObservationPoint_Nm;
	}

	/// <summary>
	/// Multiplies each moment by the rotation part of the tool-running-to-workpiece transform times
	/// the inverse rotation part of the workpiece-to-observation transform.
	/// </summary>
	public List<vec3d_t> MomentsAboutObservationPointOnObservationCoordinate_Nm => MomentsAboutObservationPointOnToolRunningZero_Nm.Select(v => v * (CdnTransformFromToolRunningZeroToWorkpieceGeom.NoTransMat * TransformFromWorkpieceGeomToObservationPoint.NoTransMat.GetInverse())).ToList();

	/// <summary> 以观测点为基点的力矩，刃具原点坐标系 </summary>
	public List<vec3d_t> MomentsAboutObservationPointOnToolRunningZero_Nm => GetMomentsAboutObservationPointOnToolRunningZero_Nm(ObservationPositionFromToolTip);

	/// <summary>
	/// Min and Max rebuild the whole moment list on each read and compare squared lengths, taking
	/// one square root at the end.
	/// </summary>
	public double MinAbsMomentAboutObservationPoint_Nm => Math.Sqrt(MomentsAboutObservationPointOnToolRunningZero_Nm.Min(v => v.LengthSquare));

	public double MaxAbsMomentAboutObservationPoint_Nm => Math.Sqrt(MomentsAboutObservationPointOnToolRunningZero_Nm.Max(v => v.LengthSquare));

	/// <summary>
	/// On equal lengths the later sample wins, because v1 is kept only when strictly longer.
	/// </summary>
	public vec3d_t MaxMomentToToolAboutObservationPointOnToolRunningZero_Nm => MomentsAboutObservationPointOnToolRunningZero_Nm.Aggregate((v1, v2) => v1.LengthSquare>v2.LengthSquare?v1:v2);

	public vec3d_t MaxMomentToToolAboutObservationPointOnWorkpiceGeom_Nm => MaxMomentToToolAboutObservationPointOnToolRunningZero_Nm.GetMulWithoutTrans(CdnTransformFromToolRunningZeroToWorkpieceGeom);

	public vec3d_t AvgMomentToToolAboutObservationPointOnToolRunningZero_Nm => MathUtil.Average(MomentsAboutObservationPointOnToolRunningZero_Nm);

	/// <summary>
	/// Computed once and cached: sample i is rotated by i·DAngle_rad with a matrix built on the -Z
	/// axis.
	/// </summary>
	public List<vec3d_t> MomentsAboutSpindle_Nm => momentsAboutSpindle_Nm ??= MomentsAboutObservationPointOnToolRunningZero_Nm.Select((d, i) => d * new mat4d_t(new vec3d_t(0, 0, -1), i * DAngle_rad)).ToList();

	/// <summary> 主轴所受弯矩绝对值的平均值 </summary>
	public vec3d_t AvgAbsMomentsAboutSpindle_Nm => avgAbsMomentsAboutSpindle_Nm ??= MathUtil.Average(MomentsAboutSpindle_Nm.Select(d => d.GetEachValueAbs()));

	/// <summary> 主轴所受的平均弯矩幅值 </summary>
	public double? AvgBendingMomentsAboutSpindle_Nm => avgBendingMomentsAboutSpindle_Nm ??= MomentsAboutSpindle_Nm?.Select(d => Math.Sqrt(MathUtil.Square(d.x) + MathUtil.Square(d.y))).Average();

	/// <summary> 以观测点为基点，在随主轴转动坐标系下的铣削力矩 </summary>
	public List<vec3d_t> MomentsToToolAboutObservationPointOnSpindleRotationZero_Nm
	{
		// Unlike MomentsAboutSpindle_Nm, this is rebuilt on every read and uses an AxisAngle4d
		// about +Z with angle i·RotationAngleInterval.
		get
		{
			var momentsToToolAboutToolCoordinate = MomentsAboutObservationPointOnToolRunningZero_Nm;
			var list = new List<vec3d_t>(RotationDivisionNum);
			var rotAngleInterval = RotationAngleInterval;
			for (int i = 0; i < RotationDivisionNum; i++)
				list.Add(momentsToToolAboutToolCoordinate[i] * new mat4d_t(new AxisAngle4d(new vec3d_t(0, 0, 1), i * rotAngleInterval)));
			return list;
		}
	}

	/// <summary> 将切削力转换为字符串 </summary>
	public string ToCuttingForcesString()
	{
		// Starts from the LC() text and appends each sample's force followed by Lc(), in sample
		// order.
		var cuttingf_N = CuttingForcesToToolOnToolRunningCoordinate;
		var str = LC();
		for (int i = 0; i < RotationDivisionNum; i++)
			str = str + cuttingf_N[i].ToString() + Lc();
		return str;
	}

	/// <summary>
	/// Combines peak and mean magnitudes and vectors with localized labels from the string table.
	/// </summary>
	public override string ToString()
	{
		DynamicBuildExtension();
		return $"{yh()}{MaxAbsForce}{yI()}{AbsAvgForce}{yi()}{MaxForceToToolOnToolRunningCoordinate}{yJ()}{AvgForceToToolOnToolRunningCoordinate}{CachedText277()}";
	}

	public double GetSpindleSpeed_radds() => SpindleSpeed_radds;

	public SpindleDirection GetSpindleDirection() => IsCw ? SpindleDirection.CW : SpindleDirection.CCW;

	public double GetFeedrate_mmds() => Feedrate_mmds;

	/// <summary>  获取铣削力数据的只读接口 </summary>
	public MillingForce GetMillingForce() => this;

	#region Out

	/// <summary>
	/// Compares the key against the localized names in order and returns the first match; an
	/// unknown key gives NaN, as does a missing bending-moment average. The key set is the same 25
	/// as in GetCsvDictionary.
	/// </summary>
	public double GetQuantityByKey(string key)
	{
		return key switch
		{
			var _ when key == yj() => AbsAvgForce,
			var _ when key == yK() => MaxAbsForce,
			var _ when key == yk() => MaxAbsForceSlope_NdDeg,
			var _ when key == yl() => AvgAxialTorque_Nm,
			var _ when key == yM() => MaxAxialTorqueToToolByToolTip_Nm,
			var _ when key == LM() => FrictionPower_W,
			var _ when key == yL() => PowerWithoutFriction_W,
			var _ when key == yn() => AxialPowerTakenByWorkpiece_W,
			var _ when key == yN() => AbsAxialPower_W,
			var _ when key == yO() => MinAbsMomentAboutObservationPoint_Nm,
			var _ when key == yo() => MaxAbsMomentAboutObservationPoint_Nm,
			var _ when key == LN() => ChipVolume_mm3,
			var _ when key == yP() => AvgForceToToolOnToolRunningCoordinate.X,
			var _ when key == yp() => AvgForceToToolOnToolRunningCoordinate.Y,
			var _ when key == yQ() => AvgForceToToolOnToolRunningCoordinate.Z,
			var _ when key == yq() => AvgForceToWorkpieceOnWorkpieceCoordinate.X,
			var _ when key == yR() => AvgForceToWorkpieceOnWorkpieceCoordinate.Y,
			var _ when key == yr() => AvgForceToWorkpieceOnWorkpieceCoordinate.Z,
			var _ when key == yS() => AvgMomentToToolAboutObservationPointOnToolRunningZero_Nm.X,
			var _ when key == ys() => AvgMomentToToolAboutObservationPointOnToolRunningZero_Nm.Y,
			var _ when key == yT() => AvgMomentToToolAboutObservationPointOnToolRunningZero_Nm.Z,
			var _ when key == yt() => AvgAbsMomentsAboutSpindle_Nm.X,
			var _ when key == yU() => AvgAbsMomentsAboutSpindle_Nm.Y,
			var _ when key == yu() => AvgAbsMomentsAboutSpindle_Nm.Z,
			var _ when key == ym() => AvgBendingMomentsAboutSpindle_Nm ?? double.NaN,
			_ => double.NaN,
		};
	}

	/// <summary>
	/// Formats each value without culture using ft(), except the slope, which uses xR(); indexer
	/// initializers mean a repeated key overwrites rather than throwing. The moment getters rebuild
	/// the observation-point list on every read, so it is computed several times here.
	/// </summary>
	public Dictionary<string, string> GetCsvDictionary()
	{
		return new Dictionary<string, string>(16)
		{
			[yj()] = AbsAvgForce.ToStringWithoutCultureNum(ft()),
			[yK()] = MaxAbsForce.ToStringWithoutCultureNum(ft()),
			[yk()] = MaxAbsForceSlope_NdDeg.ToStringWithoutCultureNum(xR()),
			[yl()] = AvgAxialTorque_Nm.ToStringWithoutCultureNum(ft()),
			[yM()] = MaxAxialTorqueToToolByToolTip_Nm.ToStringWithoutCultureNum(ft()),
			[LM()] = FrictionPower_W.ToStringWithoutCultureNum(ft()),
			[yL()] = PowerWithoutFriction_W.ToStringWithoutCultureNum(ft()),
			[yn()] = AxialPowerTakenByWorkpiece_W.ToStringWithoutCultureNum(ft()),
			[yN()] = AbsAxialPower_W.ToStringWithoutCultureNum(ft()),
			[yO()] = MinAbsMomentAboutObservationPoint_Nm.ToStringWithoutCultureNum(ft()),
			[yo()] = MaxAbsMomentAboutObservationPoint_Nm.ToStringWithoutCultureNum(ft()),
			[LN()] = ChipVolume_mm3.ToStringWithoutCultureNum(ft()),
			[yP()] = AvgForceToToolOnToolRunningCoordinate.X.ToStringWithoutCultureNum(ft()),
			[yp()] = AvgForceToToolOnToolRunningCoordinate.Y.ToStringWithoutCultureNum(ft()),
			[yQ()] = AvgForceToToolOnToolRunningCoordinate.Z.ToStringWithoutCultureNum(ft()),
			[yq()] = AvgForceToWorkpieceOnWorkpieceCoordinate.X.ToStringWithoutCultureNum(ft()),
			[yR()] = AvgForceToWorkpieceOnWorkpieceCoordinate.Y.ToStringWithoutCultureNum(ft()),
			[yr()] = AvgForceToWorkpieceOnWorkpieceCoordinate.Z.ToStringWithoutCultureNum(ft()),
			[yS()] = AvgMomentToToolAboutObservationPointOnToolRunningZero_Nm.X.ToStringWithoutCultureNum(ft()),
			[ys()] = AvgMomentToToolAboutObservationPointOnToolRunningZero_Nm.Y.ToStringWithoutCultureNum(ft()),
			[yT()] = AvgMomentToToolAboutObservationPointOnToolRunningZero_Nm.Z.ToStringWithoutCultureNum(ft()),
			[yt()] = AvgAbsMomentsAboutSpindle_Nm.X.ToStringWithoutCultureNum(ft()),
			[yU()] = AvgAbsMomentsAboutSpindle_Nm.Y.ToStringWithoutCultureNum(ft()),
			[yu()] = AvgAbsMomentsAboutSpindle_Nm.Z.ToStringWithoutCultureNum(ft()),
			[ym()] = (AvgBendingMomentsAboutSpindle_Nm ?? double.NaN).ToStringWithoutCultureNum(ft()),
		};
	}

	/// <summary>
	/// Same quantities as GetCsvDictionary except chip volume, kept as doubles; the averaged
	/// vectors are read once into locals so each is computed a single time.
	/// </summary>
	public Dictionary<string, double> GetForceBriefDictionary(bool isIncludingWave = false)
	{
		var avgForceToToolOnToolRunningCoordinate = AvgForceToToolOnToolRunningCoordinate;
		var avgForceToWorkpieceOnWorkpieceCoordinate = AvgForceToWorkpieceOnWorkpieceCoordinate;
		var avgMomentToToolAboutObservationPointOnToolRunningZero_Nm = AvgMomentToToolAboutObservationPointOnToolRunningZero_Nm;
		var avgAbsMomentsAboutSpindle_Nm = AvgAbsMomentsAboutSpindle_Nm;

		var rst = new Dictionary<string, double>()
		{
			[yj()] = AbsAvgForce,
			[yK()] = MaxAbsForce,
			[yk()] = MaxAbsForceSlope_NdDeg,
			[yl()] = AvgAxialTorque_Nm,
			[yM()] = MaxAxialTorqueToToolByToolTip_Nm,
			[LM()] = FrictionPower_W,
			[yL()] = PowerWithoutFriction_W,
			[yn()] = AxialPowerTakenByWorkpiece_W,
			[yN()] = AbsAxialPower_W,
			[yO()] = MinAbsMomentAboutObservationPoint_Nm,
			[yo()] = MaxAbsMomentAboutObservationPoint_Nm,
			[yP()] = avgForceToToolOnToolRunningCoordinate.X,
			[yp()] = avgForceToToolOnToolRunningCoordinate.Y,
			[yQ()] = avgForceToToolOnToolRunningCoordinate.Z,
			[yq()] = avgForceToWorkpieceOnWorkpieceCoordinate.X,
			[yR()] = avgForceToWorkpieceOnWorkpieceCoordinate.Y,
			[yr()] = avgForceToWorkpieceOnWorkpieceCoordinate.Z,
			[yS()] = avgMomentToToolAboutObservationPointOnToolRunningZero_Nm.X,
			[ys()] = avgMomentToToolAboutObservationPointOnToolRunningZero_Nm.Y,
			[yT()] = avgMomentToToolAboutObservationPointOnToolRunningZero_Nm.Z,
			[yt()] = avgAbsMomentsAboutSpindle_Nm.X,
			[yU()] = avgAbsMomentsAboutSpindle_Nm.Y,
			[yu()] = avgAbsMomentsAboutSpindle_Nm.Z,
			[ym()] = AvgBendingMomentsAboutSpindle_Nm ?? double.NaN,
		};

		// Adds per-sample force and observation-moment components, keyed by a prefix, the angle
		// formatted with ee() and a suffix; with 36 samples the angles run 0, 10, …, 350 degrees.
		if (isIncludingWave)
		{
			var cuttingF_N = CuttingForcesToToolOnToolRunningCoordinate;
			var observationMoment_Nm = MomentsAboutObservationPointOnToolRunningZero_Nm;
			int loopNum = cuttingF_N.Count;
			for (int i = 0; i < loopNum; i++)
			{
				// Angle comes from the list length, which for the cutting-force list equals
				// RotationDivisionNum.
				var angle = i * 360d / loopNum;
				rst[$"{yV()}{angle.ToString(ee())}{yv()}"] = cuttingF_N[i].X;
				rst[$"{yW()}{angle.ToString(ee())}{yv()}"] = cuttingF_N[i].Y;
				rst[$"{yw()}{angle.ToString(ee())}{yv()}"] = cuttingF_N[i].Z;
				rst[$"{yX()}{angle.ToString(ee())}{yx()}"] = observationMoment_Nm[i].X;
				rst[$"{yY()}{angle.ToString(ee())}{yx()}"] = observationMoment_Nm[i].Y;
				rst[$"{yy()}{angle.ToString(ee())}{yx()}"] = observationMoment_Nm[i].Z;
			}
		}
		return rst;
	}

	/// <summary>
	/// A header line from LD(), then one row per sample: time i·CyclePeriod_s/N and the force on
	/// the workpiece as x, y, z, joined by CachedText135() in the invariant culture; 6000 rpm and
	/// 36 samples step the time by about 0.000278 s.
	/// </summary>
	public string GetForceToWorkpieceOnWorkpieceCoordinateCsvString()
	{
		string str = LD() + Environment.NewLine;
		var ratioTimeStepsInCycle = CyclePeriod_s / RotationDivisionNum;
		var csvTextList = CuttingForcesToWorkpieceOnWorkpieceCoordinate.Select((t, i) => $"{(i * ratioTimeStepsInCycle).ToString(yZ(), CultureInfo.InvariantCulture)}{CachedText135()}{t.x.ToString(xR(), CultureInfo.InvariantCulture)}{CachedText135()}{t.y.ToString(xR(), CultureInfo.InvariantCulture)}{CachedText135()}{t.z.ToString(xR(), CultureInfo.InvariantCulture)}{Environment.NewLine}");
		// Aggregate needs at least one row; it throws on an empty sequence.
		var csvText = csvTextList.Aggregate((s1, s2) => s1 + s2);
		return str + csvText;
	}

	/// <summary>
	/// Same layout as the workpiece version, but with the force on the tool in the tool-running
	/// frame, not negated.
	/// </summary>
	public string GetForceToToolOnToolRunningCoordinateCsvString()
	{
		string str = LD() + Environment.NewLine;
		var ratioTimeStepsInCycle = CyclePeriod_s / RotationDivisionNum;
		var csvTextList = CuttingForcesToToolOnToolRunningCoordinate.Select((t, i) => $"{(i * ratioTimeStepsInCycle).ToString(yZ(), CultureInfo.InvariantCulture)}{CachedText135()}{t.x.ToString(xR(), CultureInfo.InvariantCulture)}{CachedText135()}{t.y.ToString(xR(), CultureInfo.InvariantCulture)}{CachedText135()}{t.z.ToString(xR(), CultureInfo.InvariantCulture)}{Environment.NewLine}");
		var csvText = csvTextList.Aggregate((s1, s2) => s1 + s2);
		return str + csvText;
	}

	/// <summary>
	/// Same row layout with its own header from Ld() and formats PE() and CachedText104(), listing
	/// the moments from MomentsToToolAboutObservationPointOnSpindleRotationZero_Nm.
	/// </summary>
	public string GetMomentsToToolAboutObservationPointOnSpindleRotationZeroCsvString()
	{
		string str = Ld() + Environment.NewLine;
		var ratioTimeStepsInCycle = CyclePeriod_s / RotationDivisionNum;
		var csvTextList = MomentsToToolAboutObservationPointOnSpindleRotationZero_Nm.Select((t, i) => $"{(i * ratioTimeStepsInCycle).ToString(PE(), CultureInfo.InvariantCulture)}{CachedText135()}{t.x.ToString(CachedText104(), CultureInfo.InvariantCulture)}{CachedText135()}{t.y.ToString(CachedText104(), CultureInfo.InvariantCulture)}{CachedText135()}{t.z.ToString(CachedText104(), CultureInfo.InvariantCulture)}" + Environment.NewLine);
		var csvText = csvTextList.Aggregate((s1, s2) => s1 + s2);
		return str + csvText;
	}

	#endregion
}
