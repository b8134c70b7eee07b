/*
 * Turns one parsed syntax piece that carries a machine-coordinate XYZABC target into timed motion
 * acts. Resolve reads the target and the previous position (or the home position) and maps both
 * through the machine kinematics to tool points and normals. It then measures the straight
 * distance between the two points after offsetting them. A rapid move takes its time from the
 * slowest of the linear and rotary rapid rates and derives an average speed from it; a feed move
 * uses the programmed speed, but rotary rapid rates can lengthen its time. It yields a speed act
 * followed by a contour act spanning the two positions.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.SyncLazySequences;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Syntaxs;
using DrameLio.Acts;
using DrameLio.Xyzabc;

namespace Hi.NcParsers.Semantics;

/// <summary>
/// Holds no state, so its XML source is only an empty element and any instance behaves the same.
/// </summary>
public class ClLinearMotionSemantic : INcSemantic
{
    #region Factory

    /// <summary>
    /// 注册此类。
    /// </summary>
    /// <param name="factory">可扩展标记语言工厂。</param>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;

        // TryAdd keeps a generator that is already registered, so calling Reg twice neither
        // replaces it nor throws.
        factory.Generators.TryAdd(XName, (_, _, _, _, _) => new ClLinearMotionSemantic());
    }

    /// <summary>
    /// 获取XML元素名称。
    /// </summary>
    public static string XName => "ClLinearMotionSemantic";

    /// <summary>
    /// 转换为XML源。
    /// </summary>
    /// <param name="baseDirectory">基础目录。</param>
    /// <param name="relFile">相对于基础目录的文件。</param>
    /// <param name="exhibitionOnly">只用于展示。</param>
    /// <returns></returns>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new(XName);
    }

    #endregion

    /// <summary>
    /// 显示名称。
    /// </summary>
    public string DisplayName => XName;

    /// <summary>
    /// 构造。
    /// </summary>
    public ClLinearMotionSemantic()
    {
    }

    /// <summary>
    /// 唤醒语义。
    /// </summary>
    /// <param name="syntaxPieceNode">语法森林节点。</param>
    /// <param name="dependencyList">依赖项列表。</param>
    /// <param name="ncDiagnosticProgress">编译器诊断进度。</param>
    /// <returns>唤醒的行为。</returns>
    public IEnumerable<IAct> Resolve(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> dependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        // Resolve is an iterator, so it runs only when enumerated, and each early yield break
        // leaves the sequence empty instead of raising an error.
        var jsonObject = syntaxPieceNode.Value.JsonObject;
        var dataJsonObject = jsonObject["data"]?.AsObject();
        if (dataJsonObject == null)
        {
            yield break;
        }

        // Only pieces whose data is tagged with the McXyzabc value format are handled; any other
        // piece produces no acts.
        if (dataJsonObject["valueFormat"]?.GetValue<string>()
            != nameof(DataLogicSyntax.ValueFormats.McXyzabc))
        {
            yield break;
        }

        // A missing IsRapidG flag is read as a feed move.
        var isRapidG = dataJsonObject["IsRapidG"]?.GetValue<bool>()
                           ?? false;

        var sMcXyzabc
            = ProgramXyzUtil.ReadMcXyzabc(jsonObject);
        if (sMcXyzabc == null)
        {
            yield break;
        }

        var machineAxisConfig = dependencyList
            .OfType<IMachineAxisConfig>()
            .FirstOrDefault();
        // When no earlier position is found, the move starts from the home point with all rotary
        // angles at zero; without a home config the piece yields nothing.
        var mcXyzabc0 = ProgramXyzUtil
            .FindPreviousMcXyzabc(syntaxPieceNode, machineAxisConfig);
        if (mcXyzabc0 == null)
        {
            var homeMcConfig = dependencyList
                .OfType<IHomeMcConfig>()
                .FirstOrDefault();
            var homeMcXyz = homeMcConfig?.HomeMcXyz;
            if (homeMcXyz == null)
            {
                yield break;
            }

            mcXyzabc0 = new DVec3d(homeMcXyz, Vec3d.Zero);
        }
        var machineKinematics = dependencyList
            .OfType<IMachineKinematics>()
            .FirstOrDefault();
        if (machineKinematics == null)
        {
            yield break;
        }

        // r is zero when the piece has no displayRoundR entry.
        var r = ValueOfR(jsonObject);

        var pnXyz0 = machineKinematics
            .McToPn(mcXyzabc0);
        var pnXyz = machineKinematics
            .McToPn(sMcXyzabc);
        // Both ends are moved back along their normals by r, so delta is the straight length
        // between these offset points, not between the raw machine coordinates.
        var startPn = pnXyz0.Point - pnXyz0.Normal * r;
        var endPn = pnXyz.Point - pnXyz.Normal * r;
        var delta = (endPn - startPn)
            .Length;

        var tt = (sMcXyzabc.Normal
                                - mcXyzabc0.Normal)
            .SetEachValueAbs();

        TimeSpan time;
        if (isRapidG)
        {
            var rapidFeedrateConfig = dependencyList
                .OfType<IRapidFeedrateConfig>()
                .FirstOrDefault();

            // 最慢时间。
            time = TimeSegment(
                startPn,
                endPn,
                mcXyzabc0.Normal,
                sMcXyzabc.Normal,
                rapidFeedrateConfig);
            // A zero time means there is neither linear nor rotary motion, so no act is produced.
            if (time <= TimeSpan.Zero)
            {
                yield break;
            }

            // 最慢速度。
            var speedm = delta / time.TotalSeconds;
            // The average speed is delta over the slowest axis time, so a move that only turns
            // rotary axes gets speed zero but still a positive time.
            yield return new ActRapid(speedm);
        }
        else
        {
            // A programmed speed that is zero or negative ends resolution with no acts.
            var speed = ValueLogicSyntax.FindSpeedM(
                jsonObject,
                syntaxPieceNode.Value,
                ncDiagnosticProgress);
            if (speed <= 0)
            {
                yield break;
            }

            time = TimeSegment(
                delta,
                mcXyzabc0.Normal,
                sMcXyzabc.Normal,
                speed,
                dependencyList);
            if (time <= TimeSpan.Zero)
            {
                yield break;
            }

            yield return
                new ActFeedrate(speed);
        }

        // Because this follows the speed act, a piece that gets this far yields exactly two acts:
        // the speed act, then this contour.
        yield return
            new ActClDerivedMcXyzabcContour(
                new SeqPair<DVec3d>(mcXyzabc0, sMcXyzabc),
                new SeqPair<Vec3d>(startPn, endPn),
                r,
                time,
                machineKinematics);
    }

    /// <summary>
    /// The rotary loops below read the rate for component i under axisFlags[i], so this array's
    /// order must match the component order of the Normal vectors.
    /// </summary>
    private static readonly string[] axisFlags = App.Motion.RapidMotionMath.RotaryAxisNames;

    private static double ValueOfR(JsonObject jsonObject)
    {
        const string displayRoundKey = "displayRoundR";

        var displayRoundJsonObject = jsonObject[displayRoundKey]?.AsObject();

        var r = displayRoundJsonObject?[nameof(ValueLogicSyntax.Round.r)]?.GetValue<double>() ?? 0.0;
        return r;
    }

    /// <summary>
    /// The rapid time is the largest of the linear time and each rotary axis time, because the
    /// slowest axis bounds the move. Example: a 90 degree change on one axis at the default rate
    /// gives 90 / 600 = 0.15 s, and this value is kept if the linear time is smaller.
    /// </summary>
    private static TimeSpan TimeSegment(Vec3d pXyz0, Vec3d pXyz,
        Vec3d mcXyzabc0, Vec3d mcXyzabc,
        IRapidFeedrateConfig? rapidFeedrateConfig)
    {
        var time = TimeSpan.Zero;

        var distance_mm = (pXyz - pXyz0).Length;
        if (distance_mm > 0)
        {
            // The X axis rate stands for all linear motion, and 20000 mm/min is used when no rapid
            // config is given.
            var rate = MathUtil.Convert_mmdmin_To_mmds(rapidFeedrateConfig?.GetLinearAxisRapidRate_mmdmin(nameof(Vec3d.X)) ?? 20000.0);
            if (rate > 0)
            {
                var axisTime = TimeSpan.FromSeconds(distance_mm / rate);
                if (axisTime > time)
                {
                    time = axisTime;
                }
            }
        }

        for (var i = 0; i < 3; i++)
        {
            // Normal components are treated as angles in radians, since they are converted to
            // degrees below.
            var angle_rad = Math.Abs(mcXyzabc.At(i) - mcXyzabc0.At(i));
            // NaN differences are skipped, so an undefined angle cannot turn the time into NaN.
            if (double.IsNaN(angle_rad) || angle_rad == 0)
            {
                continue;
            }

            var angle_deg = MathUtil.ToDeg(angle_rad);
            // Rotary rates are in degrees per minute, with a default of 36000, and are divided by
            // 60 to give degrees per second.
            var rate =  (rapidFeedrateConfig?.GetRotaryAxisRapidRate_degdmin(axisFlags[i]) ?? 36000.0) / 60.0;
            if (rate <= 0)
            {
                continue;
            }
            var axisTime = TimeSpan.FromSeconds(angle_deg / rate);
            if (axisTime > time)
            {
                time = axisTime;
            }
        }
        return time;
    }
    /// <summary>
    /// The feed time starts as distance over the programmed speed, taken per second, while rotary
    /// axes are still timed at their rapid rates, and the larger time wins. Example: 10 mm at speed
    /// 5 gives 2 s; a 90 degree turn at the default rate takes 0.15 s, so the time stays 2 s.
    /// </summary>
    private static TimeSpan TimeSegment(
        double distance_mm,
        Vec3d mcXyzabc0, Vec3d mcXyzabc,
        double speedm,
        List<INcDependency> dependencyList)
    {
        var time = TimeSpan.Zero;

        if (distance_mm > 0)
        {
            if (speedm > 0)
            {
                time = TimeSpan.FromSeconds(distance_mm / speedm);
            }
        }
        // Without a rapid config, the rotary default rate applies.
        var rapidFeedrateConfig = dependencyList
            .OfType<IRapidFeedrateConfig>()
            .FirstOrDefault();
        for (var i = 0; i < 3; i++)
        {
            var angle_rad = Math.Abs(mcXyzabc.At(i) - mcXyzabc0.At(i));
            if (double.IsNaN(angle_rad) || angle_rad == 0)
            {
                continue;
            }

            var angle_deg = MathUtil.ToDeg(angle_rad);
            var rate = (rapidFeedrateConfig?.GetRotaryAxisRapidRate_degdmin(axisFlags[i]) ?? 36000.0) / 60.0;
            if (rate <= 0)
            {
                continue;
            }

            // 按转动。
            var axisTime = TimeSpan.FromSeconds(angle_deg / rate);
            // 两方案取大。
            if (axisTime > time)
            {
                time = axisTime;
            }
        }
        return time;
    }
}
