/*
 * Takes a unit direction at angle_rad and a point built from magnitude, scale and offset. It
 * returns the arcsine of their cross product divided by the point's length, clamping the quotient
 * to [-1, 1] so Asin stays defined.
 */
using System.Xml.XPath;
using System;

using Hi.Geom;
using Hi.Milling;

namespace Hi.MillingForces {
    /// <summary>
    /// 切削物理に係る便利機能をまとめたもの。
    /// </summary>
    public static class PhysicsUtil {

        internal static double ComputeAngleFromVectors(double magnitude, double scale, double offset, double angle_rad) {
            vec2d_t relative = new vec2d_t(offset - magnitude * Math.Cos(angle_rad) * scale, magnitude * Math.Sin(angle_rad) * scale);
            vec2d_t direction = new vec2d_t(-Math.Cos(angle_rad), Math.Sin(angle_rad));
            return Math.Asin(Math.Clamp(direction.Cross(relative) / relative.Length, -1.0, 1.0));
        }

    }

}
