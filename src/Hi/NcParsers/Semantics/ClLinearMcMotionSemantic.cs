/*
 * Turns one linear CL move given in machine coordinates (MC) into motion acts. Resolve first
 * checks that the piece is tagged for this semantic. It reads the end MC and takes the start from
 * the previous MC, or from the home position if there is none. Both ends are mapped to PN points
 * and pulled back along their normals by the tool height offset. For a rapid move, the
 * MaxWithRapidTimes overloads give the duration, bounded by the linear and rotary rates, and the
 * act carries the resulting average speed. For a cut, they give the duration for the feedrate, and
 * the act carries that feedrate. The contour act follows last. Reg registers the generator under
 * two keys.
 */
using App.Motion;

using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;
using DrameLio.Acts;
using DrameLio.Xyzabc;

using System.Collections;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.Semantics;

/// <summary>
/// CL 线性 MC 运动语义。
///     <para>
///         由 MC 起点与终点按刀具高度补偿求出 PN 系刀尖点；快速移动时发出
///         <see cref="ActRapid"/>，切削时发出 <see cref="ActFeedrate"/>，
///         随后发出 <see cref="ActClLinearMcXyzabcContour"/>。
///     </para>
/// </summary>
public class ClLinearMcMotionSemantic : INcSemantic, IMakeXmlSource
{
    /// <summary>
    /// 显式注册 CL 专用语义生成器。
    /// </summary>
    public static void Reg(XFactory factory = null)
    {
        // A null factory falls back to the shared default.
        factory ??= XFactory.Default;

        // TryAdd leaves any generator already registered under the same key in place; both the XML
        // tag name and the contract type id build a new instance.
        factory.Generators.TryAdd(XName, static (elem, baseDir, relFile, progress, param) => new ClLinearMcMotionSemantic());
        factory.Generators.TryAdd(TransformationExpressionContract.ClLinearMcMotionSemantic, static (elem, baseDir, relFile, progress, param) => new ClLinearMcMotionSemantic());
    }

    /// <summary>
    /// 语义的 XML 标签名。
    /// </summary>
    public static string XName => TransformationExpressionContract.ClLinearMcMotionSemanticXName;

    /// <summary>
    /// <inheritdoc/>
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

    /// <summary>
    /// <inheritdoc/>
    /// </summary>
    public string DisplayName => XName;

    /// <summary>
    /// Indexed 0..2 to match the rotary components read with At(i) below.
    /// </summary>
    static readonly string[] SX = App.Motion.RapidMotionMath.RotaryAxisNames;

    /// <summary>
    /// A missing compensation object or height gives 0, so tip points equal the PN points.
    /// </summary>
    static double GetToolHeightOffset(JsonObject d) =>
        d[TransformationExpressionContract.ToolHeightCompensation]?.AsObject()?[TransformationExpressionContract.Height]?.GetValue<double>() ?? 0;

    /// <summary>
    /// Returns the largest single-axis time, not a sum. Example: 90 mm at 100 mm/s takes 0.9 s, and
    /// a 90° turn at 60 °/s takes 1.5 s, so the result is 1.5 s.
    /// </summary>
    static TimeSpan MaxWithRapidTimes(vec3d_t s1, vec3d_t e1, vec3d_t a, vec3d_t b, IRapidFeedrateConfig rc)
    {
        var result = TimeSpan.Zero;
        // Distance between the tip points passed in, not between MC positions.
        var d1 = (e1 - s1).Length;

        if (d1 > 0)
        {
            // Falls back to the controller default when no rapid config is supplied; the rate is
            // converted from mm/min to mm/s.
            var lrt_mms = MathUtil.Convert_mmdmin_To_mmds(rc?.GetLinearAxisRapidRate_mmdmin(TransformationExpressionContract.LinearAxis) ?? ControllerParameterTableBase.DefaultLinearRapidRate_mmdmin);

            // 防止配置中给定的移动速度为 0 导致除零；为 0 时跳过该项
            if (lrt_mms > 0)
            {
                var t = TimeSpan.FromSeconds(d1 / lrt_mms);

                if (t > result)
                {
                    result = t;
                }
            }
        }

        for (var i = 0; i < 3; i++)
        {
            // Absolute angle change of one rotary axis in radians; a NaN axis or no change adds no
            // time.
            var sina = Math.Abs(b.At(i) - a.At(i));

            if (double.IsNaN(sina) || sina == 0)
            {
                continue;
            }

            var aAngle = MathUtil.ToDeg(sina);
            // Rotary rapid rate in degrees per minute, divided by 60 to get degrees per second.
            var rrt = (rc?.GetRotaryAxisRapidRate_degdmin(SX[i]) ?? ControllerParameterTableBase.DefaultRotaryRapidRate_degdmin) / 60.0;

            if (rrt <= 0)
            {
                continue;
            }

            var t = TimeSpan.FromSeconds(aAngle / rrt);

            if (t > result)
            {
                result = t;
            }
        }

        return result;
    }

    /// <summary>
    /// Feed variant: the linear time uses the given feedrate, while rotary axes are still limited
    /// by their rapid rates.
    /// </summary>
    static TimeSpan MaxWithRapidTimes(double d1, vec3d_t a, vec3d_t b, double lrt_mms, List<INcDependency> dependencyList)
    {
        var result = TimeSpan.Zero;

        if (d1 > 0 && lrt_mms > 0)
        {
            result = TimeSpan.FromSeconds(d1 / lrt_mms);
        }

        var rc = dependencyList.OfType<IRapidFeedrateConfig>().FirstOrDefault();

        for (var i = 0; i < 3; i++)
        {
            var sina = Math.Abs(b.At(i) - a.At(i));

            if (double.IsNaN(sina) || sina == 0)
            {
                continue;
            }

            var aAngle = MathUtil.ToDeg(sina);
            var rrt = (rc?.GetRotaryAxisRapidRate_degdmin(SX[i]) ?? ControllerParameterTableBase.DefaultRotaryRapidRate_degdmin) / 60.0;

            if (rrt <= 0)
            {
                continue;
            }

            var t = TimeSpan.FromSeconds(aAngle / rrt);

            if (t > result)
            {
                result = t;
            }
        }

        return result;
    }

    /// <summary>
    /// <inheritdoc/>
    /// </summary>
    public IEnumerable<IAct> Resolve(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> dependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        var d = syntaxPieceNode.Value.JsonObject;

        var tsem = d[LogicSyntaxContract.TransformSemantic]?.AsObject();

        if (tsem == null)
        {
            yield break;
        }

        // Pieces tagged with another semantic type produce no acts here.
        if (tsem[LogicSyntaxContract.Type]?.GetValue<string>() != TransformationExpressionContract.ClLinearMcMotionSemantic)
        {
            yield break;
        }

        var isRapid = tsem[TransformationExpressionContract.Rapid]?.GetValue<bool>() ?? false;

        var endMcNullable = ProgramXyzUtil.ReadMcXyzabc(d);

        if (endMcNullable == null)
        {
            yield break;
        }
        var endMc = endMcNullable.Value;

        // When no earlier MC is found, the start is the home XYZ with all rotary angles at zero.
        var lastMcNullable = ProgramXyzUtil.FindPreviousMcXyzabc(syntaxPieceNode, dependencyList.OfType<IMachineAxisConfig>().FirstOrDefault());
        dvec3d_t lastMc;

        if (lastMcNullable != null)
        {
            lastMc = lastMcNullable.Value;
        }
        else
        {
            var homeMcXyz = dependencyList.OfType<IHomeMcConfig>().FirstOrDefault()?.HomeMcXyz;

            if (homeMcXyz == null)
            {
                yield break;
            }

            lastMc = new dvec3d_t(homeMcXyz.Value, vec3d_t.Zero);
        }

        var kinematics = dependencyList.OfType<IMachineKinematics>().FirstOrDefault();

        if (kinematics == null)
        {
            yield break;
        }

        var a = GetToolHeightOffset(d);

        var p = kinematics.McToPn(lastMc);
        var q = kinematics.McToPn(endMc);
        // Tip point = PN point − normal × offset, computed separately at each end.
        var startPt_mm = p.Point - p.Normal * a;
        var endPt_mm = q.Point - q.Normal * a;
        var tLength_mm = (endPt_mm - startPt_mm).Length;

        TimeSpan tSpan;

        if (isRapid)
        {
            var rapidRateConfig = dependencyList.OfType<IRapidFeedrateConfig>().FirstOrDefault();
            tSpan = MaxWithRapidTimes(startPt_mm, endPt_mm, lastMc.Normal, endMc.Normal, rapidRateConfig);

            // A zero duration means nothing moves or every rate is non-positive, so no act is
            // emitted.
            if (tSpan <= TimeSpan.Zero)
            {
                yield break;
            }

            // Average speed in mm/s over the tip path; with the 1.5 s example and 90 mm, this
            // gives 60 mm/s.
            var rapidTime = tLength_mm / tSpan.TotalSeconds;

            yield return new ActRapid(rapidTime);
        }
        else
        {
            var fRate = RapidMotionMath.ResolveFeedrateMmds(d, syntaxPieceNode.Value, ncDiagnosticProgress);

            // A non-positive feed emits nothing, and it warns only if the MC position actually
            // changes.
            if (fRate <= 0)
            {
                if (RapidMotionMath.HasPositionChange(lastMc, endMc))
                {
                    RapidMotionMath.WarnIfUnresolved(syntaxPieceNode, TransformationExpressionContract.ClLinearMcMotionSemantic, dependencyList, ncDiagnosticProgress);
                }

                yield break;
            }

            yield return new ActFeedrate(fRate);

            // The feedrate in mm/s serves as the linear rate, so rotary-limited moves can take
            // longer than length ÷ feed.
            tSpan = MaxWithRapidTimes(tLength_mm, lastMc.Normal, endMc.Normal, fRate, dependencyList);

            if (tSpan <= TimeSpan.Zero)
            {
                yield break;
            }
        }

        // Carries both the MC and the tip endpoints, so consumers can interpolate either one.
        yield return new ActClLinearMcXyzabcContour(
            new(lastMc, endMc),
            new(startPt_mm, endPt_mm),
            a,
            tSpan,
            kinematics);
    }
}
