/*
 * Describes a milling spindle's capability: electrical efficiency, a working temperature limit, an
 * optional gear-shift speed, dry-run loss coefficients, and power and torque contours keyed by how
 * many minutes each can be sustained. The contours feed the derived quantities.
 * GetContourPowerLoss and GetDryRunPower_W give losses in watts, and GetMeterPower_W gives drawn
 * power. ComputeRunUpDuration derives a run-up figure from the shortest-duration torque contour,
 * and ComputeHeatParameters builds a first-order thermal model from the power contours. Contour x
 * values are held in revolutions per second and converted from and to rpm only at the XML
 * boundary, where the XElement constructor and MakeXmlSource share element names and Reg registers
 * that constructor with an XFactory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Hi.Geom;
using Hi.Common.Collections;
using Hi.Physics;

using System.Xml;
using System.Xml.Linq;

using Hi.Common.Messages;

using Hi;
using Hi.Common.XmlUtils;
using Hi.Common;

namespace Hi.Milling;

/// <summary>
/// 主轴能力。
/// 绑定了XFactory的XName和Reg函数。
/// 可以输出XML。
/// </summary>
public class SpindleCapability : IMakeXmlSource, INameNote
{
    /*/ 
    核心假设：稳定状态能量守恒

    温度不变，所以输入=输出。主轴的热功率恒定，那么输入功率也恒定，即机床把主轴哪怕的所有电能都转化为热能。

    频率不变，所以能量转化比也不变。

    Qdot_shaft_output = (1 - η(f)) × Pdot_electrical

    停机时：电能 → 全部热能(1 - η)

    加工时：电能 → 部分热能(1 - η) + 部分机械能
    /**/

    /// <summary>
    /// 默认发动时间，单位s。
    /// </summary>
    public const double DefaultSpindleRunUpDuration_s = 1;

    /// <summary>
    /// Multiplier that _XToValue applies to every contour key other than 1 during the constructor's
    /// first parse of the contour tables.
    /// </summary>
    const double Fr = 10;

    public string Name { get => FS; set => FS = value; }
    private string FS = "";
    /// <summary>
    /// 笔记信息。
    /// </summary>
    public string Note { get => Fs; set => Fs = value; }
    private string Fs = "";

    /// <summary>
    /// Keeps every field default; MatchesDefaultXml serializes a fresh instance from here as its
    /// reference.
    /// </summary>
    public SpindleCapability()
    {
    }

    /// <summary>
    /// 主轴的电能效率。根据机床和主轴不同而不同。
    /// </summary>
    public double EnergyEfficiency { get => FT; set => FT = value; }
    /// <summary>
    /// Default 0.4. It is a divisor in GetHeatPower_W when contours are read as shaft output, and
    /// in GetMeterPower_W.
    /// </summary>
    private double FT = 0.4;

    /// <summary>
    /// 读入的BT40主轴曲线是输入功率；
    /// 还是SpindleAdapter是输出功率；
    /// 考虑到电能损耗，两种情况下，热负载还是不一样的。
    /// </summary>
    public bool HeatModelReadsContoursAsShaftOutput { get => Ft; set => Ft = value; }
    /// <summary>
    /// Default true, so by default contour power is treated as shaft output and heat is scaled up
    /// by 1/η.
    /// </summary>
    private bool Ft = true;

    /// <summary>
    /// 根据热模型，计算热功率。
    /// </summary>
    /// <param name="Power_W">读入的功率</param>
    private double GetHeatPower_W(double Power_W)
    {
        // Both branches multiply by 1000, so callers pass kilowatts (contour y values) and get
        // watts. With 5.5 kW and η = 0.4, this branch gives 5500 × 0.6 = 3300 W.
        if (!HeatModelReadsContoursAsShaftOutput)
            return Power_W * 1000 * (1 - EnergyEfficiency);

        // Shaft output P needs P/η electrical input, of which (1 − η) becomes heat: 5.5 kW, η =
        // 0.4 gives 5500 × 0.6 / 0.4 = 8250 W. η = 0 divides by zero here.
        return Power_W * 1000 * (1 - EnergyEfficiency) / EnergyEfficiency;
    }

    /// <summary>
    /// 25 °C in kelvin, the reference temperature that BestWorkingTemperature_K returns to the heat
    /// model.
    /// </summary>
    private static readonly double Fx = TemperatureUtil.CtoK(25);

    /// <summary>
    /// 主轴温度的上界。
    /// 单位K。
    /// </summary>
    public double WorkingTemperatureUpperBoundary_K
    {
        get => FU;
        set => FU = value;
    }
    /// <summary>
    /// Default 65 °C, so with the 25 °C reference the allowed rise in GetHeatDissipation_WdK is 40
    /// K.
    /// </summary>
    private double FU = TemperatureUtil.CtoK(65);
    /// <summary>
    /// 主轴温度的上界 摄氏℃，只是个便捷方法。
    /// </summary>
    public double WorkingTemperatureUpperBoundary_C
    {
        get => TemperatureUtil.KtoC(WorkingTemperatureUpperBoundary_K);
        set => WorkingTemperatureUpperBoundary_K = TemperatureUtil.CtoK(value);
    }

    /// <summary>
    /// 换挡时主轴转速。单位cycle/ds
    /// </summary>
    public double? GearShiftSpindleSpeed_cycleds { get => Fu; set => Fu = value; }
    /// <summary>
    /// Null means no gear shift; FilterContourByGearShift then returns contours unchanged.
    /// </summary>
    private double? Fu;
    /// <summary>
    /// 换挡时主轴转速。单位rpm
    /// </summary>
    public double? GearShiftSpindleSpeed_rpm
    {
        // Stored value is revolutions per second, so rpm = value × 60; 50 gives 3000 rpm.
        get => GearShiftSpindleSpeed_cycleds?.SelfInvoke(new Func<double, double>(D => D * 60));
        // ApplyGearShiftSpindleSpeed_rpm already stores rpm / 60, and its return value is assigned
        // again, so the field ends at the same value; null clears it.
        set => GearShiftSpindleSpeed_cycleds = value?.SelfInvoke(ApplyGearShiftSpindleSpeed_rpm);
    }
    /// <summary>
    /// 发动时间
    /// </summary>
    public double? SpindleRunUpDuration_s { get => FV; set => FV = value; }
    private double? FV = null;
    /// <summary>
    /// 发动能耗，或叫发动当量时间；
    /// 若没有设定，按SpindleRunUpDuration_s=1s默认计算。
    /// </summary>
    internal double ComputeRunUpDuration()
    {
        // An unset or null duration falls back to 1 s.
        double T = SpindleRunUpDuration_s ?? DefaultSpindleRunUpDuration_s;
        // The torque contour with the smallest key is the shortest-duration one, which allows the
        // highest torque.
        var Profile = WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm
            .MinBy(I => I.Key).Value;
        // Nonpositive or non-finite durations and empty profiles yield NaN rather than an
        // exception.
        if (T <= 0 || double.IsNaN(T) || double.IsInfinity(T) ||
            Profile == null || Profile.Count == 0)
            return double.NaN;

        foreach (var P in Profile)
        {
            // Any nonpositive or non-finite torque, or non-finite speed, yields NaN, because the
            // integral below divides by torque.
            if (P.y <= 0 || double.IsNaN(P.y) || double.IsInfinity(P.y) ||
                double.IsNaN(P.x) || double.IsInfinity(P.x))
                return double.NaN;
        }

        // Accumulates the integral of dx / torque from speed 0. The stretch from 0 to the first
        // point's speed is taken at the first point's torque.
        double LoadEnergy = Math.Max(Profile[0].x, 0) / Profile[0].y;
        double Last = Math.Max(Profile[0].x, 0);
        for (int I = 1; I < Profile.Count; I++)
        {
            double X0 = Profile[I - 1].x, X1 = Profile[I].x;
            // Points that do not advance past the furthest speed already covered are skipped, so
            // only increasing speed is integrated.
            if (X1 <= Last) continue;

            double Y0 = Profile[I - 1].y, Y1 = Profile[I].y;
            // Torque at Last, interpolated on the current segment when Last falls inside it.
            double Y = X0 <= Last ? Y0 + (Y1 - Y0) * (Last - X0) / (X1 - X0) : Y0;
            double DX = X1 - Last;
            // Exact integral of dx over a torque varying linearly from Y to Y1 across DX,
            // DX·ln(Y1/Y)/(Y1 − Y), falling back to DX/Y when the two are within a relative 1e-12.
            LoadEnergy += Math.Abs(Y1 - Y) <= 1e-12 * Math.Max(Y, Y1) ? DX / Y : DX * Math.Log(Y1 / Y) / (Y1 - Y);
            Last = X1;
        }

        // With J·dω/dt = τ and ω = 2π·x, a run-up of T seconds needs J = T / (2π·∫dx/τ). A single
        // flat segment from 0 to 25 rev/s at 50 N·m gives 0.5, so T = 1 s yields 1/(0.5·2π) ≈
        // 0.318.
        double Value = T / (LoadEnergy * 2 * Math.PI);
        return Value > 0 && !double.IsInfinity(Value) ? Value : double.NaN;
    }

    /// <summary>
    /// 主轴空转功率系数。单位：mW/rpm
    /// </summary>
    public double DryRunFrictionPowerCoefficient_mWdrpm
    { 
        get => Fv;
        set => Fv = value;
    }
    /// <summary>
    /// Default 4.82 mW per rpm, scaled by 1e-3 to watts in GetDryRunPower_W.
    /// </summary>
    private double Fv = 4.82;
    /// <summary>
    /// 主轴空转功率系数。
    /// </summary>
    public double DryRunWindagePowerCoefficient_pWdrpm3
    { 
        get => FW;
        set => FW = value;
    }
    /// <summary>
    /// Default 90 pW per rpm³, scaled by 1e-12 to watts and multiplied by rpm³ in GetDryRunPower_W.
    /// </summary>
    private double FW = 90;

    /// <summary>
    /// 最长可持续时长的功率轮廓在该转速下的热功率，单位W。
    /// </summary>
    internal double GetContourPowerLoss(double spindleSpeed_cycleDs)
    {
        // Uses the longest-duration contour, the continuous one under the default table. A null or
        // empty dictionary gives a null list and NaN below, via DefaultIfEmpty.
        var Limit = WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW?.DefaultIfEmpty().MaxBy(I => I.Key).Value;
        if (Limit == null || Limit.Count == 0)
            return double.NaN;

        // With shaft-output reading and zero or negative efficiency the heat power is unbounded,
        // so +∞ is returned instead of dividing.
        if (HeatModelReadsContoursAsShaftOutput && EnergyEfficiency <= 0)
            return double.PositiveInfinity;

        // Speeds outside the contour take the value of the nearest end point, per ConstantOutside.
        double Value = Limit.GetInterpolatedValue(spindleSpeed_cycleDs, I => I.x, ListUtil.OuterPolationMode.ConstantOutside).y;
        return GetHeatPower_W(Value);
    }
    /// <summary>
    /// 空转功率。输入主轴转速 rpm，返回空转功率 W。
    /// </summary>
    public double GetDryRunPower_W(double spindleSpeed_rpm)
    {
        // Direction of rotation does not change the loss, and a stopped spindle has none.
        double rpm = Math.Abs(spindleSpeed_rpm);
        if (rpm == 0) return 0;
        // Linear friction term plus cubic windage term, capped by the contour heat loss. At 6000
        // rpm the defaults give 28.92 W + 19.44 W = 48.36 W. A NaN from GetContourPowerLoss makes
        // Math.Min return NaN.
        return Math.Min(
            DryRunFrictionPowerCoefficient_mWdrpm * 1e-3 * rpm + DryRunWindagePowerCoefficient_pWdrpm3 * 1e-12 * MathUtil.Pow3(rpm),
            GetContourPowerLoss(rpm / 60));
    }

    /// <summary>
    /// Drawn power is the larger of output scaled by efficiency and output plus dry-run loss. For
    /// 1000 W at 6000 rpm with defaults: max(2500, 1048.36) = 2500 W.
    /// </summary>
    public double GetMeterPower_W(double outputPower_W, double turningSpindleSpeed_rpm)
    {
        return Math.Max(outputPower_W / EnergyEfficiency, outputPower_W + GetDryRunPower_W(turningSpindleSpeed_rpm));
    }

    /// <summary>
    /// 最大能稳定输出功率贯穿时长和功率的轮廓字典，单位cycle/ds和kW
    /// </summary>
    public Dictionary<double, List<vec2d_t>> WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW
    { 
        get => Fw;
        set => Fw = value;
    }
    /// <summary>
    /// Keys are sustainable minutes, with +∞ for continuous use. Each list holds (revolutions per
    /// second, kW) points in increasing speed.
    /// </summary>
    private Dictionary<double, List<vec2d_t>> Fw = new()
    {
        { 15, new() { new(0, 0), new(1 / 0.04,7.5), new(1 / 0.04 * 3,7.5), new(1 / 0.0075,4) } },
        { 60, new() { new(0, 0), new(1 / 0.04,5.5), new(1 / 0.04 * 3,5.5), new(1 / 0.0075,3) } },
        {
            double.PositiveInfinity, new() {
                new(0, 0),
                new(1 / 0.03,5.5),
                new(1 / 0.04 * 3,5.5),
                new(1 / 0.0075,3)
            }
        },
    };

    /// <summary>
    /// Same key scheme as the power table, with torque in N·m as y; ComputeRunUpDuration reads its
    /// smallest-key contour.
    /// </summary>
    public Dictionary<double, List<vec2d_t>> WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm
    { 
        get => FX;
        set => FX = value;
    }
    /// <summary>
    /// Default torque contours for 15 min, 60 min and continuous operation.
    /// </summary>
    private Dictionary<double, List<vec2d_t>> FX = new()
    {
        { 15, new() { new(0, 50), new(1 / 0.04,50), new(1 / 0.03,37), new(43.333333333333336,30), new(1 / 0.015,19), new(1 / 0.010,12), new(1 / 0.0075,8) } },
        { 60, new() { new(0, 35), new(1 / 0.04,35), new(1 / 0.03,29), new(36.666666666666664,27), new(48.333333333333336,20), new(1 / 0.015,15), new(1 / 0.010,8), new(1 / 0.0075,5) } },
        { double.PositiveInfinity, new() { new(0, 27), new(36.666666666666664,27), new(48.333333333333336,20), new(1 / 0.015,15), new(1 / 0.010,8), new(1 / 0.0075,5) } },
    };

    /// <summary>
    /// Shortcut to the continuous (+∞) contour. The getter returns null when absent, and the setter
    /// adds or replaces that entry.
    /// </summary>
    public List<vec2d_t>? InfInsistentSpindleSpeedToPower_cycleDs_kW
    {
        get => WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW.TryGetValue(double.PositiveInfinity, out var list) ? list : null;
        set => WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW[double.PositiveInfinity] = value;
    }
    public List<vec2d_t>? InfInsistentSpindleSpeedToTorque_cycleDs_Nm
    {
        get => WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm.TryGetValue(double.PositiveInfinity, out var list) ? list : null;
        set => WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm[double.PositiveInfinity] = value;
    }

    static double BestWorkingTemperature_K() => Fx;

    /// <summary>
    /// Splits a contour at the gear-shift speed. With shift 50 and point speeds 0, 25, 33, 75, 133,
    /// a speed of 40 keeps 0, 25, 33 and a speed of 60 keeps 75, 133. Without a shift speed the
    /// same list is returned.
    /// </summary>
    internal List<vec2d_t> FilterContourByGearShift(List<vec2d_t> Contour, double spindleSpeed_cycleDs)
    {
        var LowContour = Contour;
        if (GearShiftSpindleSpeed_cycleds.HasValue)
        {
            if (spindleSpeed_cycleDs <= GearShiftSpindleSpeed_cycleds.Value)
                LowContour = LowContour.TakeWhile(P => P.x <= GearShiftSpindleSpeed_cycleds.Value).ToList();
            else
                LowContour = LowContour.SkipWhile(P => P.x <= GearShiftSpindleSpeed_cycleds.Value).ToList();
        }
        return LowContour;
    }

    /// <summary>
    /// Dissipation coefficient in W/K, chosen so the given kW load heats the spindle exactly from
    /// 25 °C to the upper bound at steady state. Continuous 5.5 kW with defaults: 8250 W / 40 K =
    /// 206.25 W/K.
    /// </summary>
    private double GetHeatDissipation_WdK(double PowerLoss_W) => GetHeatPower_W(PowerLoss_W) / (WorkingTemperatureUpperBoundary_K - BestWorkingTemperature_K());

    /// <summary>
    /// Fits a heat capacity to T(t) = Best + (Ref − Best)·e^(−t·h/C), so that load W0 reaches the
    /// upper bound after Mu seconds: C = −h·Mu / ln((Upper − Best)/(Ref − Best)). OK is true when
    /// that ratio is below 0.001 and was clamped to 0.001.
    /// </summary>
    private double ComputeHeatCapacity(double W0, double Mu, double dW_ds, out bool OK)
    {
        var BestTemperature = BestWorkingTemperature_K() + GetHeatPower_W(W0) / dW_ds;
        var Denominator = (WorkingTemperatureUpperBoundary_K - BestTemperature) / (BestWorkingTemperature_K() - BestTemperature);
        OK = Denominator < 0.001;
        if (OK)
            Denominator = 0.001;
        return -dW_ds * Mu / Math.Log(Denominator);
    }

    /// <summary>
    /// The first element carries the ComputeHeatCapacity result and the second the W/K dissipation
    /// coefficient.
    /// </summary>
    public (double W_ds, double BestTemperature) GetHeatPara(double spindleSpeed_cycleDs) => ComputeHeatParameters(spindleSpeed_cycleDs, out _);

    internal (double W_ds, double BestTemperature) ComputeHeatParameters(double spindleSpeed_cycleDs, out bool OK)
    {
        // Throws when the power table has no continuous (+∞) entry.
        var LowContour = InfInsistentSpindleSpeedToPower_cycleDs_kW ?? throw new Exception("The table InfInsistentSpindleSpeedToPower_cycleDs_kW must be set.");
        LowContour = FilterContourByGearShift(LowContour, spindleSpeed_cycleDs);
        // MaxBy returns the first point with the highest continuous power, in the gear range
        // selected by the speed.
        var MaxPoint = LowContour.MaxBy(P => P.y);

        double dW_ds = GetHeatDissipation_WdK(MaxPoint.y);
        double Spindle_rpm = MaxPoint.x;


        // Smallest key means shortest duration; minutes × 60 gives the seconds passed to
        // ComputeHeatCapacity.
        var Limit = WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW.MinBy(I => I.Key);
        var T = 60 * Limit.Key;

        var HighContour = FilterContourByGearShift(Limit.Value, spindleSpeed_cycleDs);
        // Short-duration power at the speed where continuous power peaks. With the defaults and no
        // gear shift, that is 7.5 kW at 33.33 rev/s.
        var Y = HighContour.GetInterpolatedValue(Spindle_rpm, P => P.x, ListUtil.OuterPolationMode.ConstantOutside).y;

        // Defaults trace: heat 7500 × 1.5 = 11250 W, Best = Ref + 54.55 K, ratio (40 −
        // 54.55)/(−54.55) ≈ 0.267, C ≈ 206.25 × 900 / 1.322 ≈ 1.40e5 J/K, returned with 206.25
        // W/K.
        return (ComputeHeatCapacity(Y, T, dW_ds, out OK), dW_ds);
    }

    //
    // IO.

    /// <summary>
    /// 用XFactory注册解析函数。
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        // A null factory means registration into XFactory.Default.
        factory ??= XFactory.Default;
        // The generator passes only the element, base directory and extra arguments to the
        // XElement constructor.
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new SpindleCapability(src, baseDirectory, res));
    }

    public static string XName => _XName;
    static string _XName = "SpindleCapability";
    static string _EnergyEfficiencyXName = "EnergyEfficiency";
    static string _HeatModelReadsContoursAsShaftOutput = "HeatModelReadsContoursAsShaftOutput";
    static string _MaxWorkingTemperature_K_XName = "WorkingTemperatureUpperBoundary_K";
    static string _GearShiftSpindleSpeed_rpm_XName = "GearShiftSpindleSpeed_rpm";
    static string _SpindleRunUpDuration_s_XName = "SpindleRunUpDuration_s";
    /// <summary>
    /// Name of an element that is read as a fallback for either dry-run coefficient when its own
    /// element is absent.
    /// </summary>
    static string _DryRunCuttingResistancePower_kW_XName = "DryRunCuttingResistancePower_kW";

    static string _DryRunFrictionPowerCoefficient_mWdrpm_XName = "DryRunFrictionPowerCoefficient_mWdrpm";
    static string _DryRunWindagePowerCoefficient_pWdrpm3_XName = "DryRunWindagePowerCoefficient_pWdrpm3";
    static string _WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW_XName = "WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW";
    static string _WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm_XName = "WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm";

    /// <summary>
    /// Each setting is read only when its element is present, so absent elements keep the field
    /// defaults. Later steps here overwrite earlier ones for the contour tables.
    /// </summary>
    public SpindleCapability(XElement src, string baseDirectory, params object[] res)
    {
        Note = null;
        this.SetNameNote(src);

        if (src.Element(_EnergyEfficiencyXName) is XElement SpindleCouplerEnergyEfficiencyElement)
            EnergyEfficiency = XmlConvert.ToDouble(src.Element(_EnergyEfficiencyXName).Value);

        string? Value = src.Element(_HeatModelReadsContoursAsShaftOutput)?.Value;
        // XmlConvert.ToBoolean accepts only lowercase "true"/"false" or 1/0, so the text is
        // lowercased to also accept forms like "True".
        if (!string.IsNullOrWhiteSpace(Value))
            HeatModelReadsContoursAsShaftOutput = XmlConvert.ToBoolean(Value.ToLowerInvariant());

        // The value under this element is read as Celsius, matching MakeXmlSource, which writes
        // WorkingTemperatureUpperBoundary_C there.
        src.Element(_MaxWorkingTemperature_K_XName)?.SelfInvoke(ReadWorkingTemperatureUpperBoundary);

        // An empty element, as MakeXmlSource writes for a null value, reads back as null.
        src.Element(_GearShiftSpindleSpeed_rpm_XName)?.Value?.SelfInvoke(ReadGearShiftSpindleSpeed_rpm);

        src.Element(_SpindleRunUpDuration_s_XName)?.Value?.SelfInvoke(ReadSpindleRunUpDuration_s);

        (src.Element(_DryRunFrictionPowerCoefficient_mWdrpm_XName) ?? src.Element(_DryRunCuttingResistancePower_kW_XName))?.SelfInvoke(ReadDryRunFrictionPowerCoefficient);
        (src.Element(_DryRunWindagePowerCoefficient_pWdrpm3_XName) ?? src.Element(_DryRunCuttingResistancePower_kW_XName))?.SelfInvoke(ReadDryRunWindagePowerCoefficient);

        // Keys here go through _XToValue. An attribute of 1 becomes +∞; 1.5 becomes 15.
        if (src.Element(_WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW_XName) is XElement Range1Element)
            WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW = Range1Element.Elements("Contour").ToDictionary(_XToValue, g => g.Elements("Point").Select(f => new vec2d_t(f.Element("RPM").Value.SelfInvoke(XmlConvert.ToDouble) / 60d, f.Element("kW").Value.SelfInvoke(XmlConvert.ToDouble))).ToList());

        // Parses the same element again with the raw attribute as key and replaces the dictionary
        // just built, so the raw keys are the ones kept.
        src.Element(_WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW_XName)?.SelfInvoke(ReadPowerContours);

        if (src.Element(_WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm_XName) is XElement Range2Element)
            WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm = Range2Element.Elements("Contour").ToDictionary(_XToValue, g => g.Elements("Point").Select(f => new vec2d_t(f.Element("RPM").Value.SelfInvoke(XmlConvert.ToDouble) / 60d, f.Element("Nm").Value.SelfInvoke(XmlConvert.ToDouble))).ToList());

        // As with the power table, this re-parse with raw keys replaces the dictionary assigned
        // above.
        src.Element(_WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm_XName)?.SelfInvoke(ReadTorqueContours);

        // When present, this element replaces the whole torque table with one continuous contour:
        // children's RPM attributes divided by 60 as x, and their text as torque.
        if (src.Element("RefTorqueToWorkableDuration_min_Nm.cycle") is XElement RefTorqueToWorkableDablElement)
        {
            WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm = new()
            {
                {
                    double.PositiveInfinity,
                    RefTorqueToWorkableDablElement.Elements().Select(d => new vec2d_t(
                        XmlConvert.ToDouble(d.Attribute("RPM").Value) / 60d,
                        XmlConvert.ToDouble(d.Value)
                        )
                    ).ToList()
                }
            };
        }

        // Likewise replaces the whole power table with one continuous contour read from this
        // element's children.
        if (src.Element("RefPowerToWorkableDuration_kW.cycle") is XElement RefPowerToWorkableDuraElement)
        {
            WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW = new()
            {
                {
                    double.PositiveInfinity,
                    RefPowerToWorkableDuraElement.Elements().Select(d => new vec2d_t(
                        XmlConvert.ToDouble(d.Attribute("RPM").Value) / 60d,
                        XmlConvert.ToDouble(d.Value)
                        )
                    ).ToList()
                }
            };
        }
    }

    static double _XToValue(XElement src)
    {
        double Value = XmlConvert.ToDouble(src.Attribute("Workable_min_cycleDs")?.Value);
        if (Value != 1)
            return Value * Fr;
        return double.PositiveInfinity;
    }

    /// <summary>
    /// 生成XML。
    /// </summary>
    public XElement MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly)
    {
        // Contours are written in ascending key order, with speeds converted back to rpm. An
        // infinite key is written through XmlConvert as "INF", which the readers parse back to +∞.
        XElement pSurface = new(XName,
            this.GetNameNoteXElementList(),
            new XElement(_EnergyEfficiencyXName, EnergyEfficiency),
            new XElement(_HeatModelReadsContoursAsShaftOutput, HeatModelReadsContoursAsShaftOutput),
            new XElement(_MaxWorkingTemperature_K_XName, WorkingTemperatureUpperBoundary_C),
            new XElement(_GearShiftSpindleSpeed_rpm_XName, GearShiftSpindleSpeed_rpm),
            new XElement(_SpindleRunUpDuration_s_XName, SpindleRunUpDuration_s),

            new XElement(_DryRunFrictionPowerCoefficient_mWdrpm_XName, DryRunFrictionPowerCoefficient_mWdrpm),
            new XElement(_DryRunWindagePowerCoefficient_pWdrpm3_XName, DryRunWindagePowerCoefficient_pWdrpm3),
            new XElement(_WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW_XName,
            WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW.
            OrderBy(I => I.Key).Select(I =>
            {
                return new XElement("Contour",
                    new XAttribute("Workable_min_cycleDs", I.Key),
                    I.Value.Select(P =>
                    {
                        return new XElement("Point",
                            new XElement("RPM", P.X * 60d),
                            new XElement("kW", P.Y)
                            );
                    })
                    );
            })),

            new XElement(_WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm_XName,
            WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm.
            OrderBy(I => I.Key).Select(I =>
            {
                return new XElement("Contour",
                    new XAttribute("Workable_min_cycleDs", I.Key),
                    I.Value.Select(P =>
                    {
                        return new XElement("Point",
                            new XElement("RPM", (P.X * 60d)),
                            new XElement("Nm", P.Y)
                            );
                    })
                    );
            })
            )
        );

        return pSurface;
    }

    /// <summary>
    /// 与默认设定的XML是否一致。
    /// </summary>
    internal bool MatchesDefaultXml()
    {
        // Null tables cannot match the default serialization, so they are reported as non-default.
        if (WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW == null || WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm == null)
            return false;

        // Compares this object's serialization with that of a fresh default instance, so every
        // written setting takes part.
        return XmlEquals(MakeXmlSource(null, null, false), new SpindleCapability().MakeXmlSource(null, null, false));
    }

    private static bool XmlEquals(XElement e, XElement e1)
    {
        // Structural comparison: same name, same attributes in the same order, and the same child
        // elements in order, recursing. Only leaf elements compare their text.
        if (e.Name != e1.Name) return false;
        var Attributes = e.Attributes().ToList();
        var OtherAttributes = e1.Attributes().ToList();
        if (Attributes.Count != OtherAttributes.Count) return false;
        for (int I = 0; I < Attributes.Count; I++)
        {
            if (Attributes[I].Name != OtherAttributes[I].Name
                || !ValueEquals(Attributes[I].Value, OtherAttributes[I].Value))
                return false;
        }
        var Elements = e.Elements().ToList();
        var OtherElements = e1.Elements().ToList();
        if (Elements.Count != OtherElements.Count) return false;
        if (Elements.Count == 0)
            return ValueEquals(e.Value, e1.Value);
        for (int I = 0; I < Elements.Count; I++)
        {
            if (!XmlEquals(Elements[I], OtherElements[I]))
                return false;
        }
        return true;
    }

    private static bool ValueEquals(string Text, string OtherText)
    {
        // Identical text matches first; this also covers values such as "INF" that double.TryParse
        // would reject.
        if (string.Equals(Text, OtherText, StringComparison.Ordinal))
            return true;
        if (!double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double Value)
            || !double.TryParse(OtherText, NumberStyles.Float, CultureInfo.InvariantCulture, out double OtherValue)
            || !double.IsFinite(Value) || !double.IsFinite(OtherValue))
            return false;
        // Relative tolerance of 1e-9, absolute below magnitude 1: "0.4" and "0.4000000001" differ
        // by 1e-10 and match.
        return Math.Abs(Value - OtherValue) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(Value), Math.Abs(OtherValue)));
    }

    #region 辅助方法
    /// <summary>
    /// The XML readers below store through the property setters and return the stored value, so
    /// they fit SelfInvoke.
    /// </summary>
    double ReadDryRunFrictionPowerCoefficient(XElement D)
    {
        return DryRunFrictionPowerCoefficient_mWdrpm = XmlConvert.ToDouble(D.Value);
    }
    double ReadDryRunWindagePowerCoefficient(XElement D)
    {
        return DryRunWindagePowerCoefficient_pWdrpm3 = XmlConvert.ToDouble(D.Value);
    }

    double ReadWorkingTemperatureUpperBoundary(XElement D)
    {
        return WorkingTemperatureUpperBoundary_C = XmlConvert.ToDouble(D.Value);
    }

    double? ReadGearShiftSpindleSpeed_rpm(string? ValueText)
    {
        // Empty text clears the gear shift; the rpm setter converts the value to revolutions per
        // second.
        double? Value = string.IsNullOrEmpty(ValueText) ? null : XmlConvert.ToDouble(ValueText);
        GearShiftSpindleSpeed_rpm = Value;
        return Value;
    }
    double? ReadSpindleRunUpDuration_s(string? ValueText)
    {
        // Blank text leaves the run-up duration unset, so ComputeRunUpDuration uses the 1 s
        // default.
        double? Value = string.IsNullOrWhiteSpace(ValueText) ? null : XmlConvert.ToDouble(ValueText);
        SpindleRunUpDuration_s = Value;
        return Value;
    }

    void ReadPowerContours(XElement D)
    {
        // A duplicate Workable_min_cycleDs value makes ToDictionary throw. A Point missing its RPM
        // or kW child fails on a null element.
        WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW = D.Elements("Contour").ToDictionary(g => XmlConvert.ToDouble(g.Attribute("Workable_min_cycleDs")?.Value), g => g.Elements("Point").Select(f => new vec2d_t(f.Element("RPM").Value.SelfInvoke(XmlConvert.ToDouble) / 60d, f.Element("kW").Value.SelfInvoke(XmlConvert.ToDouble))).ToList());
    }
    void ReadTorqueContours(XElement D)
    {
        // Same layout as ReadPowerContours, with an Nm child holding torque.
        WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm = D.Elements("Contour").ToDictionary(d => XmlConvert.ToDouble(d.Attribute("Workable_min_cycleDs")?.Value), g => g.Elements("Point").Select(f => new vec2d_t(f.Element("RPM").Value.SelfInvoke(XmlConvert.ToDouble) / 60d, f.Element("Nm").Value.SelfInvoke(XmlConvert.ToDouble))).ToList());
    }

    double? ApplyGearShiftSpindleSpeed_rpm(double D)
    {
        // 3000 rpm is stored as 50 revolutions per second.
        double? Value = D / 60;
        GearShiftSpindleSpeed_cycleds = Value;
        return Value;
    }
    #endregion
}
