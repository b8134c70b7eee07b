/*
 * Converts XCZ positions between Cartesian and polar form around a C axis, and chooses the polar
 * angle against the previous machine C angle. The unresolved conversion gives radius and atan2
 * angle. The resolving method steps through intermediate points from the previous to the current
 * position, feeding each angle through Cycle2Pi_rad as the next reference, then resolves the
 * current angle. The last method maps a resolved polar position back to Cartesian.
 */
using Hi.Geom;
using Hi.NcParsers;
using DrameLio;
using System;
using System.Runtime.CompilerServices;
using static Hi.Geom.MathUtil;

namespace DrameLio;

#region 机械 MC 与 PN 线性插值工具函数


/// <summary>
/// 机械 NC 工具类
/// </summary>
public static class MechNcUtil
{
    #region 把笛卡尔坐标转换为极坐标

    /// <summary>
    /// 把中间程序 XCZ 从笛卡尔坐标转换为极坐标
    /// </summary>
    public static vec3d_t GetUnresolvedAngleOrdinaryProgramXcz_rad(vec3d_t centralProgramPolarXcz)
    {
        // The radius comes from X and Y only and Z passes through unchanged, so (0, 2, 5) becomes
        // (2, π/2, 5).
        double radial = centralProgramPolarXcz.XY.Length;
        // Atan2 returns an angle in [-π, π] and gives 0 at the origin.
        double angular_rad = Math.Atan2(centralProgramPolarXcz.Y, centralProgramPolarXcz.X);

        return new vec3d_t(radial, angular_rad, centralProgramPolarXcz.Z);
    }
    #endregion

    #region 计算解析并消除矛盾后的非笛卡尔程序点位置

    /// <summary>
    /// 给定前1行和当前行的非笛卡尔形式的 X, C, Z 坐标，
    /// 以及前1行 C 轴的回转中心，
    /// 返回解析并消除矛盾后的非笛卡尔程序点位置。
    /// </summary>
    public static vec3d_t GetOrdinaryProgramXcz_rad(
        vec3d_t curCentralProgramPolarPos,
        double preMcC_rad,
        vec3d_t preCentralProgramPolarPos)
    {
        // With a count of 3 the loop visits fractions 1/3 and 2/3, and the endpoint is handled
        // after the loop; each pass replaces preMcC_rad, so every reference is the previous
        // resolved angle.
        const int interpolationPointCount = 3;
        for (int insNo = 1; insNo < interpolationPointCount; ++insNo)
        {
            double percentage = insNo / (double)interpolationPointCount;
            preMcC_rad = Cycle2Pi_rad(
                GetUnresolvedAngleOrdinaryProgramXcz_rad(Interpolate(preCentralProgramPolarPos,
                                                                     curCentralProgramPolarPos,
                                                                     percentage)).Y,
                preMcC_rad
            );
        }

        vec3d_t programPolarXcz = GetUnresolvedAngleOrdinaryProgramXcz_rad(curCentralProgramPolarPos);
        programPolarXcz.Y = Cycle2Pi_rad(programPolarXcz.Y, preMcC_rad);
        return programPolarXcz;
    }

    /// <summary>
    /// 给定非笛卡尔形式的 X, C, Z 坐标，以及 C 轴的回转中心，返回解析并消除矛盾后的非笛卡尔程序点位置。
    /// </summary>
    public static vec3d_t GetNoInterpolationOrdinaryProgramXcz_rad(
        vec3d_t curProgramPolarXcz,
        double preMcC_rad,
        vec3d_t preProgramPolarXcz)
    {

        // Same as the final step of the interpolating version, so the current angle is resolved
        // against preMcC_rad alone.
        vec3d_t programPolarXcz = GetUnresolvedAngleOrdinaryProgramXcz_rad(curProgramPolarXcz);
        programPolarXcz.Y = Cycle2Pi_rad(programPolarXcz.Y, preMcC_rad);
        return programPolarXcz;
    }
    #endregion

    #region 用解析并消除矛盾后的非笛卡尔程序点定中间点位置。

    /// <summary>
    /// 采用解析并消除矛盾后的非笛卡尔程序点定出等效的笛卡尔坐标（用极坐标表示的笛卡尔坐标）程序点位置，并返回此坐标。
    /// </summary>
    /// <param name="ordinaryProgramXcz_rad">解析并消除矛盾后的非笛卡尔程序点位置。</param>
    public static vec3d_t GetProgramPolarRxczByOrdinaryProgramXcz(vec3d_t ordinaryProgramXcz_rad)
    {
        // Inverse of the unresolved conversion: (2, π/2, 5) gives about (0, 2, 5), and an angle
        // shifted by whole turns gives the same point.
        double rX = ordinaryProgramXcz_rad.X;
        return new vec3d_t(rX * Math.Cos(ordinaryProgramXcz_rad.Y), rX * Math.Sin(ordinaryProgramXcz_rad.Y), ordinaryProgramXcz_rad.Z);
    }
    #endregion
}
#endregion
