/*
 * Holds the machine positions a tool change moves to, keyed by axis name, and the wait after it.
 * The two vector properties are default members that read and write X, Y, Z and A, B, C through
 * GetToolingPosition and SetToolingPosition. An implementer therefore supplies only those two
 * methods and ToolingTime.
 */
namespace Hi.NcParsers.Dependencys;

using Common.XmlUtils;
using Hi.Geom;
using System;

/// <summary>
/// 머신 툴링 위치 설정.
/// <para/>
/// <b>각도 단위 규칙</b>: <c>A</c> / <c>B</c> / <c>C</c> 축의 툴링 위치는 <em>도(°)</em> 단위로 다룹니다.
/// </summary>
public interface IToolingMcConfig : INcDependency, IMakeXmlSource
{
    /// <summary>
    /// 툴링 동작 후 대기 시간.
    /// </summary>
    TimeSpan ToolingTime { get; set; }

    /// <summary>
    /// 지정 축명의 툴링 위치. 미설정/미지원이면 null.<para/>
    /// <b>단위 규칙</b>: X/Y/Z는 mm, A/B/C는 <em>도(°)</em>.
    /// </summary>
    double? GetToolingPosition(string axisName);

    /// <summary>지정 축명의 툴링 위치를 설정합니다. <b>단위 규칙</b>: <see cref="GetToolingPosition"/> 참조.</summary>
    void SetToolingPosition(string axisName, double value);

    /// <summary>머신 X, Y, Z 축 위치(mm)를 단일 벡터로 표현. 미설정 축은 NaN.</summary>
    vec3d_t ToolingMcXyz
    {
        // Makes three separate lookups, and an axis that returns null becomes NaN only in this
        // vector, not in the stored setting.
        get => new(GetToolingPosition("X") ?? double.NaN,
                   GetToolingPosition("Y") ?? double.NaN,
                   GetToolingPosition("Z") ?? double.NaN);
        // Writes every component, NaN included, so assigning a vector read from a partly unset
        // config passes NaN on to SetToolingPosition.
        set { SetToolingPosition("X", value.X); SetToolingPosition("Y", value.Y); SetToolingPosition("Z", value.Z); }
    }

    /// <summary>
    /// 머신 A, B, C 축 위치(<b>도(°)</b>)를 단일 벡터로 표현. 미설정 축은 NaN.
    /// </summary>
    vec3d_t ToolingMcAbc_deg
    {
        get => new(GetToolingPosition("A") ?? double.NaN,
                   GetToolingPosition("B") ?? double.NaN,
                   GetToolingPosition("C") ?? double.NaN);
        // The vector's X, Y, Z go to A, B, C in that order.
        set { SetToolingPosition("A", value.X); SetToolingPosition("B", value.Y); SetToolingPosition("C", value.Z); }
    }
}
